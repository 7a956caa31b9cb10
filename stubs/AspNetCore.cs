// Stand-in for ABP's Volo.Abp.AspNetCore and Volo.Abp.ExceptionHandling packages (not served here):
// only the members this project calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Http;
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore
{
    public class AbpAspNetCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
        }
    }
}

namespace Volo.Abp.AspNetCore.Middleware
{
    public abstract class AbpMiddlewareBase : IMiddleware
    {
        public abstract Task InvokeAsync(HttpContext context, RequestDelegate next);
    }
}

namespace Volo.Abp.AspNetCore.ExceptionHandling
{
    public interface IExceptionToErrorInfoConverter
    {
        RemoteServiceErrorInfo Convert(Exception exception);
    }

    public class DefaultExceptionToErrorInfoConverter : IExceptionToErrorInfoConverter, ITransientDependency
    {
        public RemoteServiceErrorInfo Convert(Exception exception)
        {
            // Every exception's own message is returned, with details only from BusinessException;
            // ABP's converter localizes messages and, unless configured to send details, replaces
            // the message of non-user-friendly exceptions with a generic one.
            return new RemoteServiceErrorInfo(exception.Message, (exception as BusinessException)?.Details)
            {
                Code = (exception as IHasErrorCode)?.Code
            };
        }
    }
}

namespace Volo.Abp.Http
{
    public class RemoteServiceErrorInfo
    {
        public string? Code { get; set; }

        public string? Message { get; set; }

        public string? Details { get; set; }

        public RemoteServiceErrorInfo(string? message = null, string? details = null)
        {
            Message = message;
            Details = details;
        }
    }
}

namespace Microsoft.AspNetCore.Http
{
    public static class AbpHttpRequestExtensions
    {
        public static bool IsAjax(this HttpRequest request)
        {
            return request.Headers.XRequestedWith == "XMLHttpRequest";
        }
    }
}

namespace Microsoft.AspNetCore.RequestLocalization
{
    public static class AbpRequestCultureCookieHelper
    {
        public static void SetCultureCookie(HttpContext httpContext, RequestCulture requestCulture)
        {
            httpContext.Response.Cookies.Append(
                CookieRequestCultureProvider.DefaultCookieName,
                CookieRequestCultureProvider.MakeCookieValue(requestCulture),
                new CookieOptions { Expires = DateTime.Now.AddYears(2), HttpOnly = false, IsEssential = true });
        }
    }
}
