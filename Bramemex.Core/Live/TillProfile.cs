using System;
using System.Collections.Generic;
using System.Linq;
using Bramemex.Core.Api;

namespace Bramemex.Core.Live
{
    /// <summary>
    /// What the till is set up to do, as the server says it is.
    /// </summary>
    /// <remarks>
    /// Equality here is the whole trick. It compares what a cashier will SEE —
    /// menu shape, what they're allowed, whether they may sell, what to call a
    /// thing — and deliberately not the incidentals (a colour, a footer line,
    /// a figure nobody on this till touches). Otherwise a save that changes
    /// nothing announces "updated" anyway, and the alert stops meaning anything.
    /// </remarks>
    public sealed class TillProfile : IEquatable<TillProfile>
    {
        private HashSet<string> _permissions = new HashSet<string>(StringComparer.Ordinal);
        private HashSet<string> _modules = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _modulesKey stands in for the module and permission sets in equality, in sorted order so
        /// their order doesn't matter.
        /// </summary>
        private readonly string _modulesKey;

        private TillProfile(
            string businessType, string businessName,
            bool canSell, bool tables, bool tablesFirst, bool requireRegister,
            bool weighingScale, bool autoPrint,
            bool readOnly, bool canEditBusiness, string modulesKey)
        {
            this.BusinessType = businessType;
            this.BusinessName = businessName;
            this.CanSell = canSell;
            this.Tables = tables;
            this.TablesFirst = tablesFirst;
            this.RequireRegister = requireRegister;
            this.WeighingScale = weighingScale;
            this.AutoPrint = autoPrint;
            this.ReadOnly = readOnly;
            this.CanEditBusiness = canEditBusiness;
            this._modulesKey = modulesKey;
        }

        public bool IsOwner { get; private set; }

        /// <summary>Whether this person may do something — the server's say-so, echoed so buttons can be shown or left out.</summary>
        public bool Can(string permission) => IsOwner || _permissions.Contains(permission);

        /// <summary>Whether a business module is switched on for the shop at all.</summary>
        public bool HasModule(string module) => _modules.Contains(module);

        /// <summary>Module AND permission together — the practical test for "may this person use this screen".</summary>
        public bool Offers(string module, params string[] anyPermission)
        {
            if (!HasModule(module)) return false;
            // Any one of the listed permissions is enough.
            foreach (var p in anyPermission) if (Can(p)) return true;
            // With no permissions listed, the module alone is enough.
            return anyPermission.Length == 0;
        }

        // ── What the till does ──

        public string BusinessType { get; }
        public string BusinessName { get; }

        /// <summary>Whether this person may ring a sale on this shop at all.</summary>
        public bool CanSell { get; }

        /// <summary>Whether tables and kitchen orders are offered.</summary>
        public bool Tables { get; }

        /// <summary>Whether the shop opens on its tables rather than its register.</summary>
        public bool TablesFirst { get; }

        public bool RequireRegister { get; }
        public bool WeighingScale { get; }
        public bool AutoPrint { get; }

        /// <summary>The subscription grants less than full access.</summary>
        public bool ReadOnly { get; }

        public bool CanEditBusiness { get; }
        public bool Serials { get; private set; }
        public bool TakesOrders { get; private set; }

        /// <summary>
        /// The name the cashier sees — what the business in this shop is CALLED,
        /// here. A grocery says SUPER SHOP.
        /// </summary>
        public string BusinessLabel
            => Labels.TryGetValue(BusinessType, out var l) ? l : Title(BusinessType);

        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["grocery"] = "Super shop", ["retail"] = "Retail shop",
            ["restaurant"] = "Restaurant", ["cafe"] = "Café", ["bakery"] = "Bakery",
            ["pharmacy"] = "Pharmacy", ["clinic"] = "Clinic",
            ["fashion"] = "Fashion", ["cosmetics"] = "Cosmetics", ["electronics"] = "Electronics",
            ["jewellery"] = "Jewellery", ["hardware"] = "Hardware", ["furniture"] = "Furniture",
            ["stationery"] = "Stationery", ["agro"] = "Agro",
            ["wholesale"] = "Wholesale", ["ecommerce"] = "Online shop",
            ["salon"] = "Salon", ["gym"] = "Gym", ["workshop"] = "Workshop",
            ["service"] = "Services", ["manufacturing"] = "Manufacturing", ["hotel"] = "Hotel",
        };

        /// <summary>Builds the till's picture from what the server has just said.</summary>
        public static TillProfile From(Me me, SettingsBootstrap settings)
        {
            // The owner passes every permission check, just as Can does.
            bool Has(string module) => me.Modules.Contains(module);
            bool May(string p) => me.User.IsOwner || me.Permissions.Contains(p);

            var tables = Has("restaurant") && May("restaurant.orders");
            // A blank business name in settings falls back to the tenant's name, and then to an
            // empty string.
            var name = string.IsNullOrWhiteSpace(settings.General.BusinessName)
                ? me.Tenant.Name : settings.General.BusinessName;

            // A missing business type is treated as "retail".
            return new TillProfile(
                businessType:    me.Tenant.BusinessType ?? "retail",
                businessName:    name ?? "",
                canSell:         Has("pos") && May("pos.access"),
                tables:          tables,
                tablesFirst:     tables && settings.Pos.DefaultView == "restaurant",
                requireRegister: settings.Pos.RequireOpenRegister,
                weighingScale:   settings.Pos.EnableWeighingScale,
                autoPrint:       settings.Pos.AutoPrintReceipt,
                // Anything short of full access leaves the till read-only.
                readOnly:        me.Subscription != null && me.Subscription.AccessMode != "full",
                canEditBusiness: May("settings.business"),
                modulesKey:      string.Join(",", me.Modules.OrderBy(m => m, StringComparer.Ordinal))
                                 + "|" + string.Join(",", me.Permissions.OrderBy(p => p, StringComparer.Ordinal))
                                 + "|" + me.User.IsOwner)
            {
                // These are set after construction, so they are not constructor arguments; Serials
                // and TakesOrders still take part in equality.
                IsOwner = me.User.IsOwner,
                Serials = settings.Product.EnableSerials,
                TakesOrders = settings.Sales.EnableSalesOrder,
                _permissions = new HashSet<string>(me.Permissions, StringComparer.Ordinal),
                _modules = new HashSet<string>(me.Modules, StringComparer.Ordinal),
            };
        }

        /// <summary>
        /// What to tell the person when the shop was rearranged under them —
        /// phrased around what they can SEE, and the sentence that names a real
        /// change rather than a generic one.
        /// </summary>
        public string DescribeChangeFrom(TillProfile before)
        {
            // The checks run in priority order, and only the first difference found is reported.
            if (before.BusinessType != BusinessType)
                return "Your business now runs as " + BusinessLabel + ". The till has been set up for it.";
            if (before.Tables != Tables)
                return Tables ? "Tables and kitchen orders are now on."
                              : "Tables and kitchen orders were switched off.";
            if (before.CanSell != CanSell)
                return CanSell ? "Selling is now available on this till."
                               : "Selling was switched off for your account.";
            // The business-type check is already guaranteed by the earlier return.
            if (before._modulesKey != this._modulesKey && before.BusinessType == this.BusinessType)
                return "Your access was updated — the menu now shows what you can use.";
            if (before.BusinessName != BusinessName)
                return "Business details updated — receipts now show “" + BusinessName + "”.";
            // This is also what differences only in register, scale, print, read-only, serials or
            // orders settings produce.
            return "Your business settings were updated.";
        }

        public bool Equals(TillProfile? o)
            => o != null
            && o.BusinessType == BusinessType && o.BusinessName == BusinessName
            && o.CanSell == CanSell && o.Tables == Tables && o.TablesFirst == TablesFirst
            && o.RequireRegister == RequireRegister && o.WeighingScale == WeighingScale
            && o.AutoPrint == AutoPrint && o.ReadOnly == ReadOnly && o.CanEditBusiness == CanEditBusiness
            && o._modulesKey == _modulesKey && o.Serials == Serials && o.TakesOrders == TakesOrders;

        public override bool Equals(object? obj) => Equals(obj as TillProfile);
        /// <summary>
        /// The hash uses only a subset of the fields that Equals compares, so equal profiles always
        /// hash alike.
        /// </summary>
        public override int GetHashCode() => (BusinessType + "|" + _modulesKey).GetHashCode();

        /// <summary>
        /// For example, "car_wash" becomes "Car wash", and an empty code becomes "Business".
        /// </summary>
        static string Title(string code)
            => code.Length == 0 ? "Business" : char.ToUpperInvariant(code[0]) + code.Substring(1).Replace('_', ' ');
    }
}
