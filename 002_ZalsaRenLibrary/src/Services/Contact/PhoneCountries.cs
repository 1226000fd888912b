/*
 * Holds the served countries as one read-only list and answers two lookups over it: by ISO code
 * and by the leading digits of an international number. Find and Default read a case-insensitive
 * dictionary built once from All, so "cm" resolves and anything unknown falls back to Cameroon.
 * MatchDialCode tries dial codes from four digits down to one. It picks the longest one that
 * prefixes the digits and still leaves a digit after it. When several countries share a code, it
 * breaks the tie first by the caller's country and then by a fixed owner table. Normalize in
 * PhoneNumbers relies on both lookups.
 */
namespace ZalsaRen.Library.Services.Contact;

/// <summary>
/// The phone countries served, as a static, curated list
/// (<see cref="PhoneCountry"/>): Africa plus the major world markets.
/// </summary>
public static class PhoneCountries
{
    /// <summary>
    /// Must be the Iso of an entry in All, because Default indexes ByIso directly and a missing
    /// code would make every fallback throw KeyNotFoundException. Split and WhatsAppLink in
    /// PhoneNumbers pass the literal "CM" to Normalize. Changing this value therefore changes
    /// Split's fallback country, but not how bare national numbers are read.
    /// </summary>
    public const string DefaultIso = "CM";
    /// <summary>
    /// Looked up again on each access rather than cached, and it always returns the Cameroon entry
    /// of All, the same list MatchDialCode scans.
    /// </summary>
    public static PhoneCountry Default => ByIso[DefaultIso];

    /// <summary>The country for <paramref name="iso"/>, or the Cameroonian
    /// default for a null/unknown value.</summary>
    public static PhoneCountry Find(string? iso)
        => iso is not null && ByIso.TryGetValue(iso, out var country) ? country : Default;

    /// <summary>
    /// The country owning the longest matching dial-code prefix of
    /// <paramref name="digits"/> (no <c>+</c>, no trunk zero) that leaves at
    /// least one digit after it. Where several share the code
    /// (NANP's 1, Russia's 7) the <paramref name="preferred"/> one wins, else
    /// the declared owner — 1 = US, 7 = Russia.
    /// </summary>
    public static PhoneCountry? MatchDialCode(string digits, PhoneCountry? preferred = null)
    {
        // Longest prefix first, so a four-digit code shadows the shared 1. For "12685551234",
        // length 4 gives "1268", which only Antigua and Barbuda owns, so "1" is never reached. The
        // first length that has any owner always returns. Starting at 4 matches the longest dial
        // code in All, so an entry with a five-digit code could never be matched.
        for (var len = 4; len >= 1; len--)
        {
            // Requires at least one digit after the prefix, so a bare dial code is no match. For
            // "237", lengths 4 and 3 are skipped, "23" and "2" own nothing, and the result is
            // null. Empty digits skip every length and also give null.
            if (digits.Length <= len) continue;
            // Normalize passes only ASCII digits here, so the slice is simply the first len
            // digits.
            string code = digits[..len];
            // A linear scan of All for each length, at most four scans per call. owners keeps list
            // order, which is alphabetical by English name, so Canada comes before the United
            // States and Kazakhstan before Russia.
            var owners = All.Where(c => c.DialCode == code).ToList();
            // No country owns this prefix, so the next shorter one is tried. For "237699123456",
            // "2376" owns nothing and "237" then yields Cameroon.
            if (owners.Count == 0) continue;
            // The preferred country wins only if it owns this code itself. With Canada preferred,
            // "15551234567" finds no owner for "1555", "155" or "15"; then "1" has Canada and the
            // United States, and Canada is returned. A preference that does not own the code, such
            // as Cameroon for a +1 number, has no effect.
            if (preferred is not null && owners.Contains(preferred)) return preferred;
            // With one owner, the preference cannot change the outcome.
            if (owners.Count == 1) return owners[0];

            // Shared dial code with no explicit preference: fall back to the
            // declared default owner (1 -> US, 7 -> Russia), else the first
            // match in the list.
            return SharedCodeOwner.TryGetValue(code, out string? owner)
                ? owners.First(c => c.Iso == owner)
                : owners[0];
        }

        // Reached when no one-to-four-digit prefix that leaves digits after it is a dial code in
        // All; Normalize turns this into Invalid and keeps the country it started with.
        return null;
    }

    /// <summary>
    /// Which iso owns a multi-owner dial code absent a stated country:
    /// 1 -> US, 7 -> Russia.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SharedCodeOwner =
        new Dictionary<string, string> { ["1"] = "US", ["7"] = "RU" };

    /// <summary>
    /// The only source for every lookup; ByIso and MatchDialCode read it, and nothing here changes
    /// it after initialization. Each entry gives the Iso, the dial code without a plus, English and
    /// French names, the two national length numbers, and a final flag that is true only for Côte
    /// d'Ivoire and Italy. List order matters: for a shared code missing from SharedCodeOwner,
    /// MatchDialCode returns the first owner in this list. Without that table, 1 would resolve to
    /// Canada and 7 to Kazakhstan.
    /// </summary>
    public static IReadOnlyList<PhoneCountry> All { get; } =
    [
        // Dial codes from the E.164 plans. National lengths: minimum and
        // maximum significant digits, trunk prefix apart.
        new PhoneCountry("AF", "93", "Afghanistan", "Afghanistan", 6, 0, false),
        new PhoneCountry("AL", "355", "Albania", "Albanie", 6, 0, false),
        new PhoneCountry("DZ", "213", "Algeria", "Algérie", 8, 9, false),
        new PhoneCountry("AD", "376", "Andorra", "Andorre", 6, 0, false),
        new PhoneCountry("AO", "244", "Angola", "Angola", 9, 9, false),
        new PhoneCountry("AG", "1268", "Antigua and Barbuda", "Antigua-et-Barbuda", 7, 7, false),
        new PhoneCountry("AR", "54", "Argentina", "Argentine", 6, 0, false),
        new PhoneCountry("AM", "374", "Armenia", "Arménie", 6, 0, false),
        new PhoneCountry("AU", "61", "Australia", "Australie", 9, 9, false),
        new PhoneCountry("AT", "43", "Austria", "Autriche", 6, 0, false),
        new PhoneCountry("AZ", "994", "Azerbaijan", "Azerbaïdjan", 6, 0, false),
        new PhoneCountry("BS", "1242", "Bahamas", "Bahamas", 7, 7, false),
        new PhoneCountry("BH", "973", "Bahrain", "Bahreïn", 6, 0, false),
        new PhoneCountry("BD", "880", "Bangladesh", "Bangladesh", 6, 0, false),
        new PhoneCountry("BB", "1246", "Barbados", "Barbade", 7, 7, false),
        new PhoneCountry("BY", "375", "Belarus", "Biélorussie", 6, 0, false),
        new PhoneCountry("BE", "32", "Belgium", "Belgique", 8, 9, false),
        new PhoneCountry("BZ", "501", "Belize", "Belize", 6, 0, false),
        new PhoneCountry("BJ", "229", "Benin", "Bénin", 6, 0, false),
        new PhoneCountry("BT", "975", "Bhutan", "Bhoutan", 6, 0, false),
        new PhoneCountry("BO", "591", "Bolivia", "Bolivie", 6, 0, false),
        new PhoneCountry("BA", "387", "Bosnia and Herzegovina", "Bosnie-Herzégovine", 6, 0, false),
        new PhoneCountry("BW", "267", "Botswana", "Botswana", 6, 0, false),
        new PhoneCountry("BR", "55", "Brazil", "Brésil", 10, 11, false),
        new PhoneCountry("BN", "673", "Brunei", "Brunei", 6, 0, false),
        new PhoneCountry("BG", "359", "Bulgaria", "Bulgarie", 6, 0, false),
        new PhoneCountry("BF", "226", "Burkina Faso", "Burkina Faso", 8, 8, false),
        new PhoneCountry("BI", "257", "Burundi", "Burundi", 8, 8, false),
        new PhoneCountry("CV", "238", "Cabo Verde", "Cap-Vert", 7, 7, false),
        new PhoneCountry("KH", "855", "Cambodia", "Cambodge", 6, 0, false),
        new PhoneCountry("CM", "237", "Cameroon", "Cameroun", 9, 9, false),
        new PhoneCountry("CA", "1", "Canada", "Canada", 10, 10, false),
        new PhoneCountry("CF", "236", "Central African Republic", "République centrafricaine", 8, 8, false),
        new PhoneCountry("TD", "235", "Chad", "Tchad", 8, 8, false),
        new PhoneCountry("CL", "56", "Chile", "Chili", 9, 9, false),
        new PhoneCountry("CN", "86", "China", "Chine", 6, 0, false),
        new PhoneCountry("CO", "57", "Colombia", "Colombie", 10, 10, false),
        new PhoneCountry("KM", "269", "Comoros", "Comores", 7, 7, false),
        new PhoneCountry("CG", "242", "Congo", "Congo", 9, 9, false),
        new PhoneCountry("CD", "243", "DR Congo", "RD Congo", 9, 9, false),
        new PhoneCountry("CR", "506", "Costa Rica", "Costa Rica", 8, 8, false),
        new PhoneCountry("CI", "225", "Côte d'Ivoire", "Côte d'Ivoire", 10, 10, true),
        new PhoneCountry("HR", "385", "Croatia", "Croatie", 6, 0, false),
        new PhoneCountry("CU", "53", "Cuba", "Cuba", 6, 0, false),
        new PhoneCountry("CY", "357", "Cyprus", "Chypre", 8, 8, false),
        new PhoneCountry("CZ", "420", "Czechia", "Tchéquie", 9, 9, false),
        new PhoneCountry("DK", "45", "Denmark", "Danemark", 8, 8, false),
        new PhoneCountry("DJ", "253", "Djibouti", "Djibouti", 8, 8, false),
        new PhoneCountry("DM", "1767", "Dominica", "Dominique", 7, 7, false),
        new PhoneCountry("DO", "1809", "Dominican Republic", "République dominicaine", 7, 7, false),
        new PhoneCountry("EC", "593", "Ecuador", "Équateur", 6, 0, false),
        new PhoneCountry("EG", "20", "Egypt", "Égypte", 6, 0, false),
        new PhoneCountry("SV", "503", "El Salvador", "Salvador", 8, 8, false),
        new PhoneCountry("GQ", "240", "Equatorial Guinea", "Guinée équatoriale", 9, 9, false),
        new PhoneCountry("ER", "291", "Eritrea", "Érythrée", 6, 0, false),
        new PhoneCountry("EE", "372", "Estonia", "Estonie", 6, 0, false),
        new PhoneCountry("SZ", "268", "Eswatini", "Eswatini", 8, 8, false),
        new PhoneCountry("ET", "251", "Ethiopia", "Éthiopie", 9, 9, false),
        new PhoneCountry("FJ", "679", "Fiji", "Fidji", 7, 7, false),
        new PhoneCountry("FI", "358", "Finland", "Finlande", 6, 0, false),
        new PhoneCountry("FR", "33", "France", "France", 9, 9, false),
        new PhoneCountry("GA", "241", "Gabon", "Gabon", 6, 0, false),
        new PhoneCountry("GM", "220", "Gambia", "Gambie", 7, 7, false),
        new PhoneCountry("GE", "995", "Georgia", "Géorgie", 9, 9, false),
        new PhoneCountry("DE", "49", "Germany", "Allemagne", 6, 0, false),
        new PhoneCountry("GH", "233", "Ghana", "Ghana", 9, 9, false),
        new PhoneCountry("GR", "30", "Greece", "Grèce", 10, 10, false),
        new PhoneCountry("GD", "1473", "Grenada", "Grenade", 7, 7, false),
        new PhoneCountry("GT", "502", "Guatemala", "Guatemala", 8, 8, false),
        new PhoneCountry("GN", "224", "Guinea", "Guinée", 9, 9, false),
        new PhoneCountry("GW", "245", "Guinea-Bissau", "Guinée-Bissau", 6, 0, false),
        new PhoneCountry("GY", "592", "Guyana", "Guyana", 7, 7, false),
        new PhoneCountry("HT", "509", "Haiti", "Haïti", 8, 8, false),
        new PhoneCountry("HN", "504", "Honduras", "Honduras", 8, 8, false),
        new PhoneCountry("HK", "852", "Hong Kong", "Hong Kong", 8, 8, false),
        new PhoneCountry("HU", "36", "Hungary", "Hongrie", 6, 0, false),
        new PhoneCountry("IS", "354", "Iceland", "Islande", 7, 7, false),
        new PhoneCountry("IN", "91", "India", "Inde", 10, 10, false),
        new PhoneCountry("ID", "62", "Indonesia", "Indonésie", 6, 0, false),
        new PhoneCountry("IR", "98", "Iran", "Iran", 10, 10, false),
        new PhoneCountry("IQ", "964", "Iraq", "Irak", 6, 0, false),
        new PhoneCountry("IE", "353", "Ireland", "Irlande", 6, 0, false),
        new PhoneCountry("IL", "972", "Israel", "Israël", 6, 0, false),
        new PhoneCountry("IT", "39", "Italy", "Italie", 6, 0, true),
        new PhoneCountry("JM", "1876", "Jamaica", "Jamaïque", 7, 7, false),
        new PhoneCountry("JP", "81", "Japan", "Japon", 6, 0, false),
        new PhoneCountry("JO", "962", "Jordan", "Jordanie", 6, 0, false),
        new PhoneCountry("KZ", "7", "Kazakhstan", "Kazakhstan", 10, 10, false),
        new PhoneCountry("KE", "254", "Kenya", "Kenya", 9, 9, false),
        new PhoneCountry("KW", "965", "Kuwait", "Koweït", 8, 8, false),
        new PhoneCountry("KG", "996", "Kyrgyzstan", "Kirghizistan", 9, 9, false),
        new PhoneCountry("LA", "856", "Laos", "Laos", 6, 0, false),
        new PhoneCountry("LV", "371", "Latvia", "Lettonie", 8, 8, false),
        new PhoneCountry("LB", "961", "Lebanon", "Liban", 6, 0, false),
        new PhoneCountry("LS", "266", "Lesotho", "Lesotho", 8, 8, false),
        new PhoneCountry("LR", "231", "Liberia", "Libéria", 6, 0, false),
        new PhoneCountry("LY", "218", "Libya", "Libye", 6, 0, false),
        new PhoneCountry("LI", "423", "Liechtenstein", "Liechtenstein", 7, 7, false),
        new PhoneCountry("LT", "370", "Lithuania", "Lituanie", 8, 8, false),
        new PhoneCountry("LU", "352", "Luxembourg", "Luxembourg", 6, 0, false),
        new PhoneCountry("MG", "261", "Madagascar", "Madagascar", 9, 9, false),
        new PhoneCountry("MW", "265", "Malawi", "Malawi", 6, 0, false),
        new PhoneCountry("MY", "60", "Malaysia", "Malaisie", 6, 0, false),
        new PhoneCountry("MV", "960", "Maldives", "Maldives", 7, 7, false),
        new PhoneCountry("ML", "223", "Mali", "Mali", 8, 8, false),
        new PhoneCountry("MT", "356", "Malta", "Malte", 8, 8, false),
        new PhoneCountry("MR", "222", "Mauritania", "Mauritanie", 8, 8, false),
        new PhoneCountry("MU", "230", "Mauritius", "Maurice", 6, 0, false),
        new PhoneCountry("MX", "52", "Mexico", "Mexique", 10, 10, false),
        new PhoneCountry("MD", "373", "Moldova", "Moldavie", 8, 8, false),
        new PhoneCountry("MC", "377", "Monaco", "Monaco", 6, 0, false),
        new PhoneCountry("MN", "976", "Mongolia", "Mongolie", 8, 8, false),
        new PhoneCountry("ME", "382", "Montenegro", "Monténégro", 6, 0, false),
        new PhoneCountry("MA", "212", "Morocco", "Maroc", 9, 9, false),
        new PhoneCountry("MZ", "258", "Mozambique", "Mozambique", 6, 0, false),
        new PhoneCountry("MM", "95", "Myanmar", "Myanmar", 6, 0, false),
        new PhoneCountry("NA", "264", "Namibia", "Namibie", 6, 0, false),
        new PhoneCountry("NP", "977", "Nepal", "Népal", 6, 0, false),
        new PhoneCountry("NL", "31", "Netherlands", "Pays-Bas", 9, 9, false),
        new PhoneCountry("NZ", "64", "New Zealand", "Nouvelle-Zélande", 6, 0, false),
        new PhoneCountry("NI", "505", "Nicaragua", "Nicaragua", 8, 8, false),
        new PhoneCountry("NE", "227", "Niger", "Niger", 8, 8, false),
        new PhoneCountry("NG", "234", "Nigeria", "Nigeria", 8, 10, false),
        new PhoneCountry("MK", "389", "North Macedonia", "Macédoine du Nord", 6, 0, false),
        new PhoneCountry("NO", "47", "Norway", "Norvège", 8, 8, false),
        new PhoneCountry("OM", "968", "Oman", "Oman", 8, 8, false),
        new PhoneCountry("PK", "92", "Pakistan", "Pakistan", 6, 0, false),
        new PhoneCountry("PS", "970", "Palestine", "Palestine", 6, 0, false),
        new PhoneCountry("PA", "507", "Panama", "Panama", 6, 0, false),
        new PhoneCountry("PG", "675", "Papua New Guinea", "Papouasie-Nouvelle-Guinée", 6, 0, false),
        new PhoneCountry("PY", "595", "Paraguay", "Paraguay", 6, 0, false),
        new PhoneCountry("PE", "51", "Peru", "Pérou", 6, 0, false),
        new PhoneCountry("PH", "63", "Philippines", "Philippines", 6, 0, false),
        new PhoneCountry("PL", "48", "Poland", "Pologne", 9, 9, false),
        new PhoneCountry("PT", "351", "Portugal", "Portugal", 9, 9, false),
        new PhoneCountry("QA", "974", "Qatar", "Qatar", 8, 8, false),
        new PhoneCountry("RO", "40", "Romania", "Roumanie", 9, 9, false),
        new PhoneCountry("RU", "7", "Russia", "Russie", 10, 10, false),
        new PhoneCountry("RW", "250", "Rwanda", "Rwanda", 9, 9, false),
        new PhoneCountry("SA", "966", "Saudi Arabia", "Arabie saoudite", 9, 9, false),
        new PhoneCountry("SN", "221", "Senegal", "Sénégal", 9, 9, false),
        new PhoneCountry("RS", "381", "Serbia", "Serbie", 6, 0, false),
        new PhoneCountry("SC", "248", "Seychelles", "Seychelles", 7, 7, false),
        new PhoneCountry("SL", "232", "Sierra Leone", "Sierra Leone", 8, 8, false),
        new PhoneCountry("SG", "65", "Singapore", "Singapour", 8, 8, false),
        new PhoneCountry("SK", "421", "Slovakia", "Slovaquie", 9, 9, false),
        new PhoneCountry("SI", "386", "Slovenia", "Slovénie", 6, 0, false),
        new PhoneCountry("SO", "252", "Somalia", "Somalie", 6, 0, false),
        new PhoneCountry("ZA", "27", "South Africa", "Afrique du Sud", 9, 9, false),
        new PhoneCountry("KR", "82", "South Korea", "Corée du Sud", 6, 0, false),
        new PhoneCountry("SS", "211", "South Sudan", "Soudan du Sud", 6, 0, false),
        new PhoneCountry("ES", "34", "Spain", "Espagne", 9, 9, false),
        new PhoneCountry("LK", "94", "Sri Lanka", "Sri Lanka", 9, 9, false),
        new PhoneCountry("ST", "239", "São Tomé and Príncipe", "Sao Tomé-et-Principe", 7, 7, false),
        new PhoneCountry("SD", "249", "Sudan", "Soudan", 9, 9, false),
        new PhoneCountry("SR", "597", "Suriname", "Suriname", 6, 0, false),
        new PhoneCountry("SE", "46", "Sweden", "Suède", 6, 0, false),
        new PhoneCountry("CH", "41", "Switzerland", "Suisse", 9, 9, false),
        new PhoneCountry("SY", "963", "Syria", "Syrie", 6, 0, false),
        new PhoneCountry("TW", "886", "Taiwan", "Taïwan", 6, 0, false),
        new PhoneCountry("TJ", "992", "Tajikistan", "Tadjikistan", 9, 9, false),
        new PhoneCountry("TZ", "255", "Tanzania", "Tanzanie", 9, 9, false),
        new PhoneCountry("TH", "66", "Thailand", "Thaïlande", 6, 0, false),
        new PhoneCountry("TL", "670", "Timor-Leste", "Timor oriental", 6, 0, false),
        new PhoneCountry("TG", "228", "Togo", "Togo", 8, 8, false),
        new PhoneCountry("TT", "1868", "Trinidad and Tobago", "Trinité-et-Tobago", 7, 7, false),
        new PhoneCountry("TN", "216", "Tunisia", "Tunisie", 8, 8, false),
        new PhoneCountry("TR", "90", "Türkiye", "Turquie", 10, 10, false),
        new PhoneCountry("TM", "993", "Turkmenistan", "Turkménistan", 8, 8, false),
        new PhoneCountry("UG", "256", "Uganda", "Ouganda", 9, 9, false),
        new PhoneCountry("UA", "380", "Ukraine", "Ukraine", 9, 9, false),
        new PhoneCountry("AE", "971", "United Arab Emirates", "Émirats arabes unis", 6, 0, false),
        new PhoneCountry("GB", "44", "United Kingdom", "Royaume-Uni", 9, 10, false),
        new PhoneCountry("US", "1", "United States", "États-Unis", 10, 10, false),
        new PhoneCountry("UY", "598", "Uruguay", "Uruguay", 6, 0, false),
        new PhoneCountry("UZ", "998", "Uzbekistan", "Ouzbékistan", 9, 9, false),
        new PhoneCountry("VE", "58", "Venezuela", "Venezuela", 10, 10, false),
        new PhoneCountry("VN", "84", "Vietnam", "Viêt Nam", 6, 0, false),
        new PhoneCountry("YE", "967", "Yemen", "Yémen", 6, 0, false),
        new PhoneCountry("ZM", "260", "Zambia", "Zambie", 9, 9, false),
        new PhoneCountry("ZW", "263", "Zimbabwe", "Zimbabwe", 6, 0, false),
    ];

    /// <summary>
    /// Must stay declared after All, because static initializers run in text order; placed above
    /// All, ToDictionary would receive a null list and type initialization would fail. ToDictionary
    /// also throws on a repeated Iso, even one differing only in case, so every entry needs a
    /// distinct code. OrdinalIgnoreCase lets Find accept "cm" or "Cm".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PhoneCountry> ByIso =
        All.ToDictionary(c => c.Iso, StringComparer.OrdinalIgnoreCase);
}
