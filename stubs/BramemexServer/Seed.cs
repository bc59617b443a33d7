// Part of the stand-in for the shop's cloud server: the data it starts with.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bramemex.Core.Api;
using Bramemex.Core.Business;
using Bramemex.Core.Printing;

namespace Bramemex.Server;

/// <summary>
/// Two businesses: a shop (slug "shop") and a restaurant (slug "bistro"). Sign-ins:
/// owner@shop.test / owner123 (owner of the shop only, PIN 1234);
/// both@example.test / both123 (cashier at the shop, owner of the restaurant: sign-in asks which, PIN 2468);
/// twofa@shop.test / twofa123 (two-step verification on: sign-in answers kind "two_factor").
/// </summary>
public sealed partial class ServerState
{
    /// <summary>What a shop cashier may do.</summary>
    public static readonly string[] CashierPermissions =
    [
        "pos.access", "pos.reprint", "pos.view_register", "pos.close_register", "sales.view", "sales.create",
        "sales.return", "sales.orders", "contacts.customers.view", "contacts.customers.create", "products.view", "inventory.view",
    ];

    private static readonly JsonSerializerOptions SeedJson = new(Wire.Json) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    public User Owner => Users.First(u => u.Username == "owner");
    public User Both => Users.First(u => u.Username == "both");
    public Tenant Shop => TenantBySlug("shop");
    public Tenant Bistro => TenantBySlug("bistro");

    private void Seed()
    {
        var owner = new User { Id = NewId("usr"), FirstName = "Omar", LastName = "Faruk", Email = "owner@shop.test", Phone = "01700000001", Username = "owner", Password = "owner123", Pin = "1234" };
        var both = new User { Id = NewId("usr"), FirstName = "Bina", LastName = "Das", Email = "both@example.test", Phone = "01700000002", Username = "both", Password = "both123", Pin = "2468" };
        var twofa = new User { Id = NewId("usr"), FirstName = "Tanvir", LastName = "Ahmed", Email = "twofa@shop.test", Username = "twofa", Password = "twofa123", TwoFactor = true };
        Users.AddRange([owner, both, twofa]);

        var shop = new Tenant { Id = NewId("ten"), Slug = "shop", Name = "Corner Shop", BusinessType = "retail", Modules = Tenant.AllModules().Where(m => m != "restaurant").ToList() };
        shop.Members[owner.Id] = new Member { UserId = owner.Id, IsOwner = true };
        shop.Members[both.Id] = new Member { UserId = both.Id, Permissions = CashierPermissions.ToList(), IsServiceStaff = true };
        shop.Members[twofa.Id] = new Member { UserId = twofa.Id, Permissions = CashierPermissions.ToList() };
        SeedBusiness(shop, "12 Lake Road, Dhaka", "01800000001", restaurant: false);
        var rina = new ContactItem { Id = NewId("con"), Type = "customer", Code = shop.Number("C"), Name = "Rina Akter", FirstName = "Rina Akter", Phone = "01711000001", Balance = "0.00", Version = 1 };
        shop.Contacts.Add(rina);
        shop.Touch(rina.Id);

        var bistro = new Tenant { Id = NewId("ten"), Slug = "bistro", Name = "Spice Table", BusinessType = "restaurant", Modules = Tenant.AllModules() };
        bistro.Members[both.Id] = new Member { UserId = both.Id, IsOwner = true, IsServiceStaff = true };
        SeedBusiness(bistro, "5 Park Street, Dhaka", "01800000002", restaurant: true);

        Tenants[shop.Id] = shop;
        Tenants[bistro.Id] = bistro;
        SeedRestaurant(bistro);
        SeedBuying(shop);
        SeedMemberships(shop);
        foreach (var t in Tenants.Values) SeedOffice(t);
    }

    private void SeedBusiness(Tenant t, string address, string phone, bool restaurant)
    {
        var branch = new Branch { Id = NewId("br"), Name = "Main branch", Address = address, Phone = phone };
        t.Branches.Add(branch);

        var general = JsonSerializer.SerializeToNode(new GeneralSettings { BusinessName = t.Name, Address = address, Phone = phone, VatRegNo = "" }, SeedJson)!.AsObject();
        foreach (var key in new[] { "legalName", "email", "tin", "tradeLicense" }) general[key] = "";
        general["legalName"] = t.Name + " Ltd";
        t.Settings["general"] = new SettingsEntry { Value = general };
        t.Settings["tax"] = Node(new TaxSettings { TaxNumber1 = "", TaxNumber1Label = "TIN" });
        t.Settings["sales"] = Node(new SalesSettings { EnableSalesOrder = !restaurant });
        t.Settings["pos"] = Node(new PosSettings { DefaultView = restaurant ? "restaurant" : "retail" });
        // The shop prints its Z report when the register closes.
        t.Settings["printing"] = Node(new PrintingSettings { RegisterReport = { AutoPrint = true } });
        t.Settings["vat"] = Node(new VatBillSettings { Registration = "vat", MushakOnReceipt = false });
        t.Settings["product"] = Node(new ProductSettings { EnableSerials = !restaurant });

        var wh = new Warehouse { Id = NewId("wh"), Name = "Main store", BranchId = branch.Id, IsDefault = true };
        t.Warehouses.Add(wh);
        t.PaymentMethods.AddRange(
        [
            new PaymentMethod { Id = NewId("pm"), Name = "Cash", Type = "cash" },
            new PaymentMethod { Id = NewId("pm"), Name = "Card", Type = "card" },
            new PaymentMethod { Id = NewId("pm"), Name = "bKash", Type = "mfs" },
            new PaymentMethod { Id = NewId("pm"), Name = "Customer wallet", Type = "wallet", Code = "wallet" },
        ]);
        var pc = new UnitItem { Id = NewId("unit"), Name = "Piece", ShortName = "pc" };
        var box = new UnitItem { Id = NewId("unit"), Name = "Box", ShortName = "box", BaseMultiplier = "12" };
        t.Units.AddRange([pc, box]);
        var category = new CategoryItem { Id = NewId("cat"), Name = restaurant ? "Food" : "Groceries" };
        t.Categories.Add(category);
        var vat = new TaxRateItem { Id = NewId("tax"), Name = "VAT 5%", RatePct = "5.0000" };
        t.Taxes.Add(vat);
        t.InvoiceLayouts.Add(new InvoiceLayoutItem { Id = NewId("lay"), Name = "Standard", IsDefault = true, Config = new PrintLayoutConfig { FooterText = "Thank you!" } });
        t.Contacts.Add(new ContactItem { Id = NewId("con"), Type = "customer", Code = "WALK-IN", Name = "Walk-in Customer", FirstName = "Walk-in", Phone = "", Balance = "0.00", IsDefault = true, Version = 1 });
        t.Touch(t.Contacts[^1].Id);

        Product Add(string name, string sku, string barcode, string price, string cost, decimal qty, string? taxId = null)
        {
            var p = new Product { Detail = new ProductDetail { Id = NewId("prd"), Name = name, Sku = sku, UnitId = pc.Id, CategoryId = category.Id, TaxId = taxId, ManageStock = true, AlertQty = "5", Version = 1 } };
            var v = new ProductVariation { Id = NewId("var"), Sku = sku, Barcodes = [barcode] };
            p.Detail.Variations.Add(v);
            t.Products.Add(p);
            t.Price(p, v, price, cost, includesTax: true);
            t.MoveStock(wh.Id, v.Id, qty);
            t.Touch(p.Id);
            return p;
        }

        if (restaurant)
        {
            Add("Chicken Burger", "BURGER", "2100000000014", "250.00", "140.00", 100, vat.Id);
            Add("French Fries", "FRIES", "2100000000021", "120.00", "50.00", 100, vat.Id);
            Add("Iced Tea", "ICED-TEA", "2100000000038", "80.00", "25.00", 100);
            Add("Mineral Water 500ml", "WATER", "2100000000045", "20.00", "12.00", 240).SubUnitIds.Add(box.Id);
            return;
        }
        Add("Rice 1kg", "RICE-1KG", "2000000000015", "95.00", "80.00", 40);
        Add("Soybean Oil 1L", "OIL-1L", "2000000000022", "185.00", "160.00", 24, vat.Id);
        Add("Soap Bar", "SOAP", "2000000000039", "45.00", "35.00", 144).SubUnitIds.Add(box.Id);
        Add("Phone X1", "PHONE-X1", "2000000000046", "15000.00", "12500.00", 3, vat.Id).TrackSerial = true;
        var shirt = Add("T-Shirt", "TSHIRT", "2000000000053", "350.00", "200.00", 0);
        shirt.Detail.Type = "variable";
        shirt.Detail.Variations.Clear();
        foreach (var (size, code) in new[] { ("S", "2000000000060"), ("M", "2000000000077"), ("L", "2000000000084") })
        {
            var v = new ProductVariation { Id = NewId("var"), Sku = "TSHIRT-" + size, Name = size, Barcodes = [code], Attributes = new() { ["Size"] = size } };
            shirt.Detail.Variations.Add(v);
            t.Price(shirt, v, "350.00", "200.00", includesTax: true);
            t.MoveStock(wh.Id, v.Id, 10);
        }
    }

    private static SettingsEntry Node<T>(T value) => new() { Value = JsonSerializer.SerializeToNode(value, SeedJson)!.AsObject() };
}
