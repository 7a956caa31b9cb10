/*
 * Writes or deletes the branch cookie. The cookie is readable by scripts, sent on every path and
 * lasts ten years.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace EvviRel.BranchAuthority.AspNetCore;

public static class EvviRelAuthorityBranchCookieHelper
{
	public static void SetAuthorityBranch(
		HttpContext context,
		Guid? userId,
		Guid? authorityBranchId,
		string authorityBranchKey)
	{
		if (authorityBranchId.HasValue)
		{
			// The value joins user and branch ids with an underscore. A null userId gives a value
			// that starts with "_" followed by the branch id.
			context.Response.Cookies.Append(authorityBranchKey, $"{userId}_{authorityBranchId}", new CookieOptions
			{
				Path = "/",
				HttpOnly = false,
				IsEssential = true,
				Expires = DateTimeOffset.Now.AddYears(10),
			});
		}
		else
		{
			// With no branch id, the cookie is removed instead.
			context.Response.Cookies.Delete(authorityBranchKey);
		}
	}
}
