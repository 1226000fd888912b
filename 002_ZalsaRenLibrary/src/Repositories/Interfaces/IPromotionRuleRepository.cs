using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// The promotion RULES (pass mark, compulsory subjects, allowed subject
    /// losses per class). Rows are per school. IMPLEMENTATION CONTRACT.
    /// </summary>
    public interface IPromotionRuleRepository
    {
        /// <summary>The class's rules. Empty list, never null — an unconfigured
        /// class is a normal outcome.</summary>
        Task<IReadOnlyList<PromotionRule>> GetByClassAsync(long schoolId, long classId);

        /// <summary>ALL rules in the school, keyed by class id — the reports'
        /// one-query bulk read.</summary>
        Task<IReadOnlyDictionary<long, IReadOnlyList<PromotionRule>>> GetBySchoolAsync(long schoolId);

        /// <summary>Wholesale replace: delete every rule of the class, then insert
        /// the new set, in ONE transaction. An empty list clears the class.</summary>
        Task ReplaceForClassAsync(long schoolId, long classId, IReadOnlyList<PromotionRule> rules);
    }
}
