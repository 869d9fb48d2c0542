using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Models;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Determines whether the NexiXPay payment method plugin is active.
    /// </summary>
    /// <returns><see langword="true"/> if the plugin is active; otherwise, <see langword="false"/>.</returns>
    private async Task<bool> IsPluginActiveAsync()
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return method is NexiXPayPaymentProcessor processor && _paymentPluginManager.IsPluginActive(processor);
    }

    /// <summary>
    /// Determines whether the current plugin processor instance belongs to the NexiXPay plugin.
    /// </summary>
    /// <returns><see langword="true"/> if the processor is a <see cref="NexiXPayPaymentProcessor"/>; otherwise, <see langword="false"/>.</returns>
    private async Task<bool> HasProcessorAsync()
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return method is NexiXPayPaymentProcessor;
    }

    /// <summary>
    /// Resolves the public-facing NexiXPay operation result string for the given result state.
    /// </summary>
    /// <param name="state">The current plugin operation state.</param>
    /// <param name="authorization">The associated NexiXPay authorization, if any.</param>
    /// <returns>A human-readable operation result message.</returns>
    private async Task<string> GetNexiXOperationMessageAsync(NexiXPayPaymentState state, NexiXPayOperation authorization)
    {
        switch (state)
        {
            case NexiXPayPaymentState.Failed:
                var operationResult = authorization?.OperationResult ?? string.Empty;

                if (NexiXPayOperationResult.Is(operationResult, NexiXPayOperationResult.Canceled) ||
                    NexiXPayOperationResult.Is(operationResult, NexiXPayOperationResult.ThreeDsFailed))
                    return await _localizationService.GetResourceAsync(NexiXPayOutcomeMessages.NotAuthenticatedOrExpired);

                return string.Format(await _localizationService.GetResourceAsync(NexiXPayOutcomeMessages.FailedCardAuthorization), operationResult);

            case NexiXPayPaymentState.Canceled:
                return await _localizationService.GetResourceAsync(NexiXPayOutcomeMessages.OperationCanceledForUnknownReason);

            default:
                return await _localizationService.GetResourceAsync(NexiXPayOutcomeMessages.InvalidCardAuthorization);
        }
    }

    /// <summary>
    /// Builds an error page model with the specified redirect target, returns text, and warning message.
    /// </summary>
    /// <param name="returnUrl">The URL used for the return action.</param>
    /// <param name="returnText">The text displayed on the return action.</param>
    /// <param name="warning">The warning message displayed to the customer.</param>
    /// <returns>A configured <see cref="IActionResult"/>.</returns>
    private async Task<IActionResult> BuildNexiXErrorPageAsync(string returnUrl, string returnText, string warning)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        model.Warnings.Add(warning);

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PluginPaths.ErrorView);
        return View(viewPath, model);
    }

    /// <summary>
    /// Builds an error page model with the specified redirect target, returns text, and warning messages.
    /// Multiple warning messages will be displayed as a list.
    /// </summary>
    /// <param name="returnUrl">The URL used for the return action.</param>
    /// <param name="returnText">The text displayed on the return action.</param>
    /// <param name="warnings">The collection of warning messages displayed to the customer.</param>
    /// <returns>A configured <see cref="IActionResult"/>.</returns>
    private async Task<IActionResult> BuildNexiXErrorPageAsync(string returnUrl, string returnText, IList<string> warnings)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        foreach (var warning in warnings ?? new List<string>())
            model.Warnings.Add(HtmlEncode(warning));

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PluginPaths.ErrorView);
        return View(viewPath, model);
    }

    #endregion
}
