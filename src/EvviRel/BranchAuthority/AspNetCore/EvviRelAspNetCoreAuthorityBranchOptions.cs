/*
 * Holds the branch-authority key and the error handler used when branch resolution fails. The
 * default handler undoes the state that led to the failed branch before answering. It signs out
 * the cookie session when the branch came only from the current user. It also clears the branch
 * cookie and the user's cached branch. It then either redirects a browser GET back to the same URL
 * or writes a 404 JSON error. The static helpers keep that error in ABP's format with a
 * branch-authority code.
 */
using System.Net;
using System.Security.Principal;
using System.Text.Encodings.Web;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.AspNetCore;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Http;
using Volo.Abp.Modularity;

namespace EvviRel.BranchAuthority.AspNetCore;

public class EvviRelAspNetCoreAuthorityBranchOptions
{
    public string BranchAuthorityKey { get; set; }

    public Func<HttpContext, Exception, Task<bool>> ErrorPageBuilder { get; set; } = default!;

    public EvviRelAspNetCoreAuthorityBranchOptions()
    {
        // The same key is used as the branch cookie name and as the request header name added to
        // outgoing HTTP clients by the module.
        BranchAuthorityKey = "__branch";

        ErrorPageBuilder = async (context, exception) =>
        {
            var isCookieAuthentication = false;
            var authorityBranchResolveResult = context.RequestServices.GetRequiredService<IBranchAuthorityResolveResultAccessor>().Result;

            if (authorityBranchResolveResult != null)
            {
                // Sign-out applies only when the current-user contributor was the sole resolver
                // used. In that case the failed branch came from the user's own identity, and only
                // ending the session clears it.
                if (authorityBranchResolveResult.AppliedResolvers.Count == 1 &&
                    authorityBranchResolveResult.AppliedResolvers.Contains(CurrentUserAuthorityBranchResolveContributor.ContributorName))
                {
                    var authenticationType = context.User.Identity?.AuthenticationType;
                    if (authenticationType != null)
                    {
                        var handler = await context.RequestServices.GetRequiredService<IAuthenticationHandlerProvider>()
                            .GetHandlerAsync(context, authenticationType);
                        // Only a cookie scheme is signed out. Other schemes, such as bearer
                        // tokens, leave isCookieAuthentication false and fall through to the 404
                        // JSON response.
                        if (handler is CookieAuthenticationHandler cookieHandler)
                        {
                            await cookieHandler.SignOutAsync(null);
                            isCookieAuthentication = true;
                        }
                    }
                }

                var branchAuthorityOptions = context.RequestServices.GetRequiredService<IOptions<EvviRelAspNetCoreAuthorityBranchOptions>>().Value;

                // The cookie is cleared if it fed the resolution or is merely present. This stops
                // a stale branch id from failing again on the next request.
                if (authorityBranchResolveResult.AppliedResolvers.Contains(CookieAuthorityBranchResolveContributor.ContributorName) ||
                    context.Request.Cookies.ContainsKey(branchAuthorityOptions.BranchAuthorityKey))
                {
                    // Passing a null branch id makes the helper delete the cookie instead of
                    // writing it.
                    EvviRelAuthorityBranchCookieHelper.SetAuthorityBranch(context, null, null, branchAuthorityOptions.BranchAuthorityKey);
                    var userId = context.User.FindUserId();
                    if (userId.HasValue)
                    {
                        // Removing this entry stops the cache contributor, which reads the same
                        // user-and-tenant key, from resolving the bad branch again.
                        var userCurrentBranchCache = context.RequestServices.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();
                        await userCurrentBranchCache.RemoveAsync(
                            EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(userId.Value, context.User.FindTenantId())
                        );
                    }
                }
            }

            // Only a non-AJAX browser GET after a cookie sign-out is redirected. Every other case,
            // including API calls, gets the JSON error.
            if (isCookieAuthentication && HttpMethods.IsGet(context.Request.Method) && context.Request.IsAjax() == false)
            {
                context.Response.Headers["Abp-AuthorityBranch-Resolve-Error"] =
                    HtmlEncoder.Default.Encode(GetErrorInfo(context, exception).Message ?? string.Empty);
                // Reloads the same URL now that the session and branch state are cleared. The
                // encoded error message travels in the header above.
                context.Response.Redirect(context.Request.GetEncodedUrl());
            }
            else
            {
                await WriteErrorResponseAsync(context, exception, HttpStatusCode.NotFound);
            }

            // Every path returns true once a response has been written or redirected.
            return true;
        };
    }


    /// <summary>
    /// Clears what was set on the response so far, keeping only its cookies, so nothing else leaks
    /// into the error output, and writes the error info as JSON in ABP's error shape.
    /// </summary>
    public static async Task WriteErrorResponseAsync(HttpContext context, Exception exception, HttpStatusCode statusCode)
    {
        // Set-Cookie is saved before Clear and restored after it. Otherwise the sign-out and
        // cookie-deletion headers added earlier would be lost.
        var cookies = context.Response.Headers.SetCookie;
        context.Response.Clear();
        context.Response.Headers.SetCookie = cookies;
        context.Response.StatusCode = (int)statusCode;

        // The length is left unset so the JSON body is not bound to a length set before the error.
        context.Response.ContentLength = null;

        var errorInfo = GetErrorInfo(context, exception);

        await context.Response.WriteAsJsonAsync(new { error = errorInfo });
    }

    /// <summary>
    /// Matches only business exceptions whose code has the "EvviRel.BranchAuthority:" prefix,
    /// compared ordinally and case-sensitively.
    /// </summary>
    public static bool IsBranchAuthorityException(Exception exception)
    {
        return exception is BusinessException businessException &&
               businessException.Code != null &&
               businessException.Code.StartsWith("EvviRel.BranchAuthority:", StringComparison.Ordinal);
    }

    public static BusinessException CreateMembershipLookupFailedException()
    {
        return new BusinessException(
            "EvviRel.BranchAuthority:010004",
            "The branch membership could not be verified.");
    }

    private static RemoteServiceErrorInfo GetErrorInfo(HttpContext context, Exception exception)
    {
        // Any exception outside the branch-authority codes is replaced by the generic 010004
        // error, so its own message never reaches the response.
        var businessException = IsBranchAuthorityException(exception)
            ? (BusinessException)exception
            : CreateMembershipLookupFailedException();
        var converter = context.RequestServices.GetService<IExceptionToErrorInfoConverter>();
        if (converter != null)
        {
            var converted = converter.Convert(businessException);
            // The code is copied back so the output carries the branch-authority code whatever the
            // converter produced.
            converted.Code = businessException.Code;
            return converted;
        }

        // This fallback is used when no converter is registered. Null details become an empty
        // string.
        return new RemoteServiceErrorInfo(businessException.Message, businessException.Details ?? string.Empty)
        {
            Code = businessException.Code
        };
    }
}
