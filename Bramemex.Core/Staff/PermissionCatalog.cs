/*
 * Defines the permission groups a role editor offers and turns raw permission keys into friendly
 * text. Each PermissionGroup bundles a key, a display name, an optional module flag that gates it,
 * and its permission strings. PermissionCatalog holds a fixed, ordered list of those groups and
 * flattens it through All. Label gives a single permission its wording, first from a hand-written
 * table and otherwise from a phrase built out of the key itself. All state is static and set at
 * type initialization, and nothing here changes it afterwards.
 */
namespace Bramemex.Core.Staff;

/// <summary>A group of permissions for the role editor — never shown raw, always friendly.</summary>
public sealed class PermissionGroup
{
    /// <summary>
    /// The params array is stored as Permissions as given, so the order of the arguments is the
    /// order the group lists its permissions.
    /// </summary>
    public PermissionGroup(string key, string name, string? module, params string[] permissions)
        => (Key, Name, Module, Permissions) = (key, name, module, permissions);

    /// <summary>
    /// Group identifier; it need not match the module flag or the prefix of its permissions, e.g.
    /// key "field" with module "field_force", or "bookings" holding both memberships.* and
    /// appointments.* permissions.
    /// </summary>
    public string Key { get; }
    /// <summary>
    /// Display text for the group heading, such as "Till (POS)" for key "pos".
    /// </summary>
    public string Name { get; }

    /// <summary>The module feature flag that gates this group, or null for core access.</summary>
    public string? Module { get; }

    /// <summary>
    /// Dotted permission keys in the order the group was declared with.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; }
}

/// <summary>
/// Static lookup of every permission group, their flattened keys, friendly labels, and captions for
/// limit-style permissions.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// Declaration order is the order groups come out in, and therefore the order All yields
    /// permissions. Dashboard, Settings and Branch access pass a null module, so they are core
    /// access rather than gated by a feature flag.
    /// </summary>
    public static readonly IReadOnlyList<PermissionGroup> Groups = new[]
    {
        new PermissionGroup("dashboard", "Dashboard", null,
            "dashboard.view"),
        new PermissionGroup("products", "Products", "products",
            "products.view", "products.create", "products.update", "products.delete",
            "products.import", "products.export", "products.view_purchase_price",
            "products.view_profit", "products.labels"),
        new PermissionGroup("inventory", "Stock", "inventory",
            "inventory.view", "inventory.adjust", "inventory.transfer.create",
            "inventory.transfer.receive", "inventory.count", "inventory.opening_stock"),
        new PermissionGroup("purchases", "Purchases", "purchases",
            "purchases.view", "purchases.view_own", "purchases.create", "purchases.update",
            "purchases.delete", "purchases.approve", "purchases.payments",
            "purchases.update_status", "purchases.returns", "purchases.requisitions",
            "purchases.orders"),
        new PermissionGroup("sales", "Sales", "sales",
            "sales.view", "sales.view_own", "sales.create", "sales.update", "sales.delete",
            "sales.void", "sales.return", "sales.quotations", "sales.drafts",
            "sales.orders", "sales.payments", "sales.shipping", "sales.recurring",
            "sales.edit_date"),
        new PermissionGroup("pos", "Till (POS)", "pos",
            "pos.access", "pos.edit_price", "pos.edit_discount", "pos.max_discount_pct",
            "pos.max_refund_amount", "pos.override_credit_limit", "pos.override_min_price",
            "pos.open_drawer_no_sale", "pos.reprint", "pos.use_default_price_only",
            "pos.view_register", "pos.close_register", "pos.cash_in_out", "pos.edit_tax",
            "pos.approve", "pos.open_item"),
        new PermissionGroup("contacts", "Customers & suppliers", "contacts",
            "contacts.customers.view", "contacts.customers.create", "contacts.customers.update",
            "contacts.customers.delete", "contacts.suppliers.view", "contacts.suppliers.create",
            "contacts.suppliers.update", "contacts.suppliers.delete", "contacts.view_own",
            "contacts.ledger", "contacts.import"),
        new PermissionGroup("manufacturing", "Manufacturing", "manufacturing",
            "manufacturing.view", "manufacturing.manage"),
        new PermissionGroup("repair", "Repairs", "repair",
            "repair.view", "repair.manage", "repair.passcode"),
        new PermissionGroup("lab", "Diagnostic lab", "lab",
            "lab.view", "lab.register", "lab.results", "lab.manage"),
        new PermissionGroup("assets", "Assets", "assets",
            "assets.view", "assets.manage"),
        new PermissionGroup("field", "Field force", "field_force",
            "field.visit", "field.manage"),
        new PermissionGroup("ai", "AI assistant", "ai",
            "ai.use"),
        new PermissionGroup("hotel", "Hotel", "hotel",
            "hotel.view", "hotel.manage", "hotel.housekeeping"),
        new PermissionGroup("projects", "Projects", "projects",
            "projects.view", "projects.manage", "projects.log_time"),
        new PermissionGroup("sheets", "Sheets", "spreadsheet",
            "sheets.use", "sheets.manage"),
        new PermissionGroup("bookings", "Memberships & appointments", "memberships",
            "memberships.manage", "memberships.checkin", "appointments.view",
            "appointments.manage"),
        new PermissionGroup("crm", "CRM", "crm",
            "crm.view", "crm.view_own", "crm.manage", "crm.campaigns"),
        new PermissionGroup("payments", "Payments", "payments",
            "payments.view", "payments.create", "payments.update",
            "payments.delete", "payments.accounts"),
        new PermissionGroup("accounting", "Accounting", "accounting",
            "accounting.view", "accounting.journals.create", "accounting.coa.manage",
            "accounting.periods.close"),
        new PermissionGroup("pricing", "Offers & pricing", "promotions",
            "pricing.view", "pricing.manage"),
        new PermissionGroup("restaurant", "Restaurant", "restaurant",
            "restaurant.view", "restaurant.orders", "restaurant.void_item",
            "restaurant.kitchen", "restaurant.bill", "restaurant.manage"),
        new PermissionGroup("expenses", "Expenses", "expenses",
            "expenses.view", "expenses.view_own", "expenses.create",
            "expenses.update", "expenses.delete"),
        new PermissionGroup("hr", "HR & payroll", "hrm",
            "hr.view", "hr.employees", "hr.attendance", "hr.leave", "hr.payroll"),
        new PermissionGroup("reports", "Reports", "reports",
            "reports.view", "reports.profit", "reports.stock", "reports.tax",
            "reports.staff", "reports.fraud"),
        new PermissionGroup("settings", "Settings", null,
            "settings.business", "settings.branches", "settings.users", "settings.roles",
            "settings.billing", "settings.devices", "settings.integrations",
            "settings.audit_log"),
        new PermissionGroup("scope", "Branch access", null, "branch.all"),
    };

    /// <summary>
    /// Recomputed lazily on each access: it walks Groups in order and yields each group's
    /// permissions in turn, starting with "dashboard.view" and ending with "branch.all".
    /// </summary>
    public static IEnumerable<string> All => Groups.SelectMany(g => g.Permissions);

    /// <summary>Friendly one-liner for a permission, for places that show a single one.</summary>
    public static string Label(string permission)
    {
        // A hand-written label wins. The lookup is ordinal, so a key that differs only in letter
        // case misses the table and takes the generated path below.
        if (Labels.TryGetValue(permission, out var label))
        {
            return label;
        }

        // Drops the first segment, reverses the rest into verb-first order and turns underscores
        // into spaces. For example, "contacts.customers.view" becomes "view customers", and
        // "sales.edit_date" becomes "edit date".
        var words = string.Join(" ", permission.Split('.').Skip(1).Reverse()).Replace('_', ' ');
        // Capitalises the first letter, so "view customers" becomes "View customers". A key with
        // no dot leaves nothing after the first segment, so it is returned unchanged, for example
        // "x" stays "x".
        return words.Length == 0 ? permission : char.ToUpperInvariant(words[0]) + words.Substring(1);
    }

    /// <summary>
    /// Only keys whose generated phrase would read poorly need an entry here. For example,
    /// "inventory.transfer.create" would otherwise come out as "Create transfer", which is why it
    /// has the explicit wording "Send stock to another branch". Every other key falls back to the
    /// generated form.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["dashboard.view"] = "See the dashboard",
        ["products.view_purchase_price"] = "See purchase prices",
        ["products.view_profit"] = "See profit on products",
        ["products.labels"] = "Print price labels",
        ["inventory.view"] = "See stock",
        ["inventory.adjust"] = "Adjust stock",
        ["inventory.transfer.create"] = "Send stock to another branch",
        ["inventory.transfer.receive"] = "Receive transferred stock",
        ["inventory.count"] = "Stock count",
        ["inventory.opening_stock"] = "Opening stock",
        ["pos.access"] = "Use the till",
        ["pos.edit_price"] = "Change the price at the till",
        ["pos.edit_discount"] = "Give discounts",
        ["pos.max_discount_pct"] = "Discount limit",
        ["pos.max_refund_amount"] = "Refund limit",
        ["pos.override_credit_limit"] = "Sell over a customer's credit limit",
        ["pos.override_min_price"] = "Sell below the minimum price",
        ["pos.open_drawer_no_sale"] = "Open the cash drawer without a sale",
        ["pos.reprint"] = "Reprint receipts",
        ["pos.use_default_price_only"] = "Only the default price",
        ["pos.view_register"] = "See the cash register",
        ["pos.close_register"] = "Close the register",
        ["pos.cash_in_out"] = "Cash in / cash out",
        ["pos.edit_tax"] = "Change VAT at the till",
        ["pos.approve"] = "Approve others at the till (manager PIN)",
        ["pos.open_item"] = "Sell an item not in the list",
        ["lab.view"] = "See lab orders, not the results",
        ["lab.register"] = "Register patients and hand over reports",
        ["lab.results"] = "Enter and read lab results",
        ["lab.manage"] = "Manage tests, doctors and commission",
        ["contacts.view_own"] = "Only their own customers",
        ["contacts.ledger"] = "See statements",
        ["restaurant.void_item"] = "Cancel sent items",
        ["restaurant.kitchen"] = "Kitchen screen",
        ["restaurant.bill"] = "Bill tables",
        ["settings.users"] = "Manage staff",
        ["settings.roles"] = "Manage roles",
        ["settings.audit_log"] = "See the activity log",
        ["branch.all"] = "Every branch (current and future)",
    };

    /// <summary>
    /// Short captions for the two till permissions that carry a limit value rather than a plain
    /// yes/no: a percentage for discounts and an amount for refunds. Both keys also appear in the
    /// pos group and in Labels, and the lookup is ordinal like the labels table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Qualifiers =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pos.max_discount_pct"] = "Max %",
            ["pos.max_refund_amount"] = "Max amount",
        };
}
