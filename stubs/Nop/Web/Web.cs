// Stands in for nopCommerce (the host): the MVC side the plug-in builds on (controller and view
// component bases, models and their attributes, admin filters, routes, system warnings).
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from a locale resource in the working language.</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The stand-in grants the admin area and every permission to customers marked as admin.</summary>
    internal static class AdminAccess
    {
        public static async Task<bool> IsGrantedAsync(HttpContext httpContext) =>
            (await httpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync())?.IsAdmin == true;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        /// <summary>
        /// The permission system name is ignored, so a customer marked as admin passes every check
        /// in this stub, whereas nopCommerce checks the named permission against the current
        /// customer's roles.
        /// </summary>
        public CheckPermissionAttribute(string permissionSystemName)
        {
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await AdminAccess.IsGrantedAsync(context.HttpContext))
                context.Result = new ChallengeResult();
        }
    }

    /// <summary>Lets only admins in, unless the attribute nearest the action says to ignore the check.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public AuthorizeAdminAttribute(bool ignore = false)
        {
            IgnoreFilter = ignore;
        }

        public bool IgnoreFilter { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var nearest = context.ActionDescriptor.FilterDescriptors.Where(f => f.Filter is AuthorizeAdminAttribute)
                .OrderBy(f => f.Scope).Last().Filter;
            if (!ReferenceEquals(nearest, this) || IgnoreFilter)
                return;
            if (!await AdminAccess.IsGrantedAsync(context.HttpContext))
                context.Result = new ChallengeResult();
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>Adds one locale model per language, each filled by <paramref name="configure"/>.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, language.Id);
                locales.Add(locale);
            }
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }

    /// <summary>Selects the action only when the posted form holds one of the named buttons.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AuthorizeAdmin]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin area gathers its system warnings; consumers add theirs.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
    }

    public interface INopUrlHelper
    {
        /// <summary>URL of the topic page: the route named "Topic" with the topic's system name.</summary>
        Task<string> RouteTopicUrlAsync(string systemName);
    }

    public class NopUrlHelper : INopUrlHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly LinkGenerator _linkGenerator;

        public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
        {
            _httpContextAccessor = httpContextAccessor;
            _linkGenerator = linkGenerator;
        }

        /// <summary>
        /// This stub builds the path straight from the system name through the "Topic" route and
        /// gives null outside a request, whereas nopCommerce looks the topic up and links its
        /// search-engine-friendly name.
        /// </summary>
        public Task<string> RouteTopicUrlAsync(string systemName) =>
            Task.FromResult(_httpContextAccessor.HttpContext == null ? null
                : _linkGenerator.GetPathByRouteValues(_httpContextAccessor.HttpContext, "Topic", new { SystemName = systemName }));
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>Route prefix for a language code in URLs; the stand-in's URLs carry none.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}
