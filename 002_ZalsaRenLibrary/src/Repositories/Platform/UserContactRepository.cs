/*
 * Keeps each user's confirmed contact number, their WhatsApp flag and whether they skipped the
 * prompt, in one usercontacts row per user. GetAsync and GetAccountTelephoneAsync read the stored
 * contact and the account's telephone, which pre-fills the prompt. SaveAsync and SkipPromptAsync
 * each insert the row if it is missing and then update it, so they work the same whether or not
 * the user has answered before. SaveAsync also copies the number into users.Telephone so both
 * places agree.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Platform;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories.Platform
{
    public class UserContactRepository : IUserContactRepository
    {
        private readonly IDataAccess _dataAccess;
        private const string ConnName = "Default";

        public UserContactRepository(IDataAccess dataAccess)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        }

        /// <summary>
        /// Null when the user has no contact row, meaning they have neither confirmed nor skipped.
        /// </summary>
        public async Task<UserContact?> GetAsync(long userId)
        {
            const string sql = @"
            SELECT UserId, Phone, IsWhatsApp, ConfirmedAt, PromptSkippedAt, UpdatedAt
            FROM usercontacts
            WHERE UserId = @UserId
            LIMIT 1;";

            var rows = await _dataAccess.LoadDataAsync<UserContact, object>(
                sql, new { UserId = userId }, ConnName);
            return rows.FirstOrDefault();
        }

        /// <summary>The old home of the number, feeding the pre-fill only.</summary>
        public async Task<string?> GetAccountTelephoneAsync(long userId)
        {
            // Null when the user does not exist or has no telephone on the account.
            const string sql = @"SELECT Telephone FROM users WHERE Id = @UserId LIMIT 1;";
            var rows = await _dataAccess.LoadDataAsync<string?, object>(
                sql, new { UserId = userId }, ConnName);
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Saves the user's own number and mirrors it to <c>users.Telephone</c>, so the
        /// account's telephone column stays in step with the confirmed number. Confirming
        /// also clears any earlier skip of the prompt.
        /// </summary>
        public async Task SaveAsync(long userId, string phoneE164, bool isWhatsApp)
        {
            // Ids of zero or below are rejected before any write.
            if (userId <= 0)
                throw new ArgumentException("Invalid user ID.", nameof(userId));
            // Only checks for a leading plus, so a number without it is rejected; full formatting
            // is left to the caller.
            if (string.IsNullOrWhiteSpace(phoneE164) || !phoneE164.StartsWith('+'))
                throw new ArgumentException("The number must be normalised to E.164 first.", nameof(phoneE164));

            // One timestamp shared by all three statements, so ConfirmedAt and UpdatedAt match.
            var args = new { UserId = userId, Phone = phoneE164, IsWhatsApp = isWhatsApp, Now = DateTime.UtcNow };

            // Creates the row only for a first-time user; for an existing user it affects nothing.
            await _dataAccess.SaveDataAsync(@"
            INSERT INTO usercontacts (UserId, Phone, IsWhatsApp, ConfirmedAt, UpdatedAt)
            SELECT @UserId, @Phone, @IsWhatsApp, @Now, @Now
            WHERE NOT EXISTS (SELECT 1 FROM usercontacts WHERE UserId = @UserId);", args, ConnName);

            // Runs whether or not the insert did, so an existing row gets the new number, and a
            // row inserted just before is rewritten with the same values. This is where an earlier
            // skip is cleared.
            await _dataAccess.SaveDataAsync(@"
            UPDATE usercontacts
            SET Phone = @Phone, IsWhatsApp = @IsWhatsApp, ConfirmedAt = @Now,
                PromptSkippedAt = NULL, UpdatedAt = @Now
            WHERE UserId = @UserId;", args, ConnName);

            // Mirrors the confirmed number to the account, replacing whatever telephone was there.
            await _dataAccess.SaveDataAsync(
                "UPDATE users SET Telephone = @Phone WHERE Id = @UserId;",
                args, ConnName);
        }

        /// <summary>
        /// Records that the user declined to be asked. Idempotent — every page that shows
        /// the prompt may call this.
        /// </summary>
        public async Task SkipPromptAsync(long userId)
        {
            // Ids of zero or below are rejected before any write.
            if (userId <= 0)
                throw new ArgumentException("Invalid user ID.", nameof(userId));

            var args = new { UserId = userId, Now = DateTime.UtcNow };

            // A first-time row has no phone, WhatsApp off and only the skip time set.
            await _dataAccess.SaveDataAsync(@"
            INSERT INTO usercontacts (UserId, IsWhatsApp, PromptSkippedAt, UpdatedAt)
            SELECT @UserId, 0, @Now, @Now
            WHERE NOT EXISTS (SELECT 1 FROM usercontacts WHERE UserId = @UserId);", args, ConnName);

            // Repeated calls move PromptSkippedAt to the latest call and never touch a saved phone
            // or WhatsApp flag.
            await _dataAccess.SaveDataAsync(@"
            UPDATE usercontacts
            SET PromptSkippedAt = @Now, UpdatedAt = @Now
            WHERE UserId = @UserId;", args, ConnName);
        }
    }
}
