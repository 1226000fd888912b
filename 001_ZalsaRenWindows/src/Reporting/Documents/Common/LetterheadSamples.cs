/*
 * Builds sample school identities and letterhead documents for development. FullSchool takes the
 * identity from StudentIdCardSamples and adds registration, tax and government-heading details.
 * Create wraps one such identity per document and blanks most optional fields on every second one.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Common;

using ZalsaRen.Windows.Reporting.Documents.IdCards;

/// <summary>Filled-in letterheads for development.</summary>
public static class LetterheadSamples
{
    /// <summary>A full ministry heading over a usable school.</summary>
    public static SchoolIdentity FullSchool(string? imagesDirectory = null)
    {
        SchoolIdentity school = StudentIdCardSamples.School(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";
        // The government block is replaced first, so the delegation lines set below land on the
        // new block instead of being lost with the old one.
        school.Government = GovernmentBlockDefaults.For("Secondary");
        school.Government.RegionalDelegationEn = "REGIONAL DELEGATION FOR THE CENTRE";
        school.Government.RegionalDelegationFr = "DÉLÉGATION RÉGIONALE DU CENTRE";
        school.Government.DivisionalDelegationEn = "DIVISIONAL DELEGATION FOR MFOUNDI";
        school.Government.DivisionalDelegationFr = "DÉLÉGATION DÉPARTEMENTALE DU MFOUNDI";
        return school;
    }

    /// <summary>Sample letterheads, alternating between a full one and a sparse one.</summary>
    public static IEnumerable<LetterheadDocument> Create(int count, string? imagesDirectory = null)
    {
        for (int i = 0; i < count; i++)
        {
            SchoolIdentity school = FullSchool(imagesDirectory);

            // Odd indices become sparse, so a count of 3 gives full, sparse, full. The iterator is
            // lazy: identities are built only as the sequence is enumerated, and built again on
            // each new enumeration.
            if (i % 2 == 1)
            {
                // A sparse one: a long name and nothing else.
                school.Name = "Institut Polyvalent Bilingue Les Bâtisseurs de l'Avenir de Bafoussam";
                school.Motto = null;
                school.RegistrationNumber = null;
                school.TaxCode = null;
                school.Government.RegionalDelegationEn = null;
                school.Government.RegionalDelegationFr = null;
                school.Government.DivisionalDelegationEn = null;
                school.Government.DivisionalDelegationFr = null;
            }

            yield return new LetterheadDocument { School = school };
        }
    }
}
