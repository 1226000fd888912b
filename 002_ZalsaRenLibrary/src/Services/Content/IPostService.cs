/*
 * Declares how posts are prepared and stored: create, update and status change.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Content;

public interface IPostService
{
    Task<long> CreateAsync(Post draft, RichDocument body, long authorUserId);
    Task UpdateAsync(Post post, RichDocument body);
    Task SetStatusAsync(Post post, string status);
}
