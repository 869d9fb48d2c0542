/*
 * A view model record for the admin settings form of the NexiXPay payment plugin. It holds each
 * setting's value, and most settings also have a per-store override flag. Integer or string
 * selections come with a SelectList that fills their dropdown. The record also carries license
 * data and a list of available payment methods. Per-language copies of the redirection tip sit in
 * Locales. The constructor sets up both collections, so a new instance can be enumerated before
 * anything fills them.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Models
{
    /// <summary>
    /// Implementing ILocalizedModel with ConfigurationLocalizedModel lets nopCommerce's
    /// localization helpers treat Locales as one entry per language.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Ctor
        public ConfigurationModel()
        {
            // Empty rather than null lists let views and binders loop over both collections before
            // any data is added.
            Locales = new List<ConfigurationLocalizedModel>();
            AvailableMethods = new List<PaymentMethodListModel>();
        }
        #endregion

        /// <summary>
        /// This is the store whose settings the form shows, and it is the context in which the
        /// *_OverrideForStore flags apply.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.Platform")]
        public int PlatformId { get; set; }
        /// <summary>
        /// Each *_OverrideForStore flag marks whether the value next to it is kept for the active
        /// store rather than taken from the shared setting.
        /// </summary>
        public bool PlatformId_OverrideForStore { get; set; }
        public SelectList PlatformValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.ApiKey")]
        public string ApiKey { get; set; }
        public bool ApiKey_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike its neighbours, ApiMode has no display-name attribute and no override flag.
        /// </summary>
        public string ApiMode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.NotificationUrl")]
        public string NotificationUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RefundWhenOrderFails")]
        public bool RefundWhenOrderFails { get; set; }
        public bool RefundWhenOrderFails_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.PaymentService")]
        public string PaymentService { get; set; }
        public bool PaymentService_OverrideForStore { get; set; }
        public SelectList PaymentServiceValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RequestChallenge")]
        public bool RequestChallenge { get; set; }
        public bool RequestChallenge_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SendCustomerInfo")]
        public bool SendCustomerInfo { get; set; }
        public bool SendCustomerInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.Description")]
        public string Description { get; set; }
        public bool Description_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }
        public bool RedirectionTip_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SerialNumber")]
        public string SerialNumber { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// Each entry describes one method with its circuit, type, image URL and whether it
        /// supports recurring payments.
        /// </summary>
        public IList<PaymentMethodListModel> AvailableMethods { get; set; }

        /// <summary>
        /// MethodListLoaded and MethodListError record whether AvailableMethods was filled and, if
        /// not, the error text for that attempt.
        /// </summary>
        public bool MethodListLoaded { get; set; }

        public string MethodListError { get; set; }

        /// <summary>
        /// Each entry pairs a LanguageId with a translated RedirectionTip, which localizes the
        /// store-level RedirectionTip property.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }
        #endregion

        #region Nested Types

        public class PaymentMethodListModel
        {
            public string Circuit { get; set; }
            public string MethodType { get; set; }
            public string ImageUrl { get; set; }
            public bool RecurringSupported { get; set; }
        }

        /// <summary>
        /// The shared resource key on RedirectionTip gives each language's field the same label as
        /// the main field.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }
        #endregion
    }
}
