/*
 * Holds the shop profile form and the rules for saving it. Normalized makes a copy with every
 * field trimmed, the phone's inner whitespace collapsed to single spaces and the email
 * lower-cased. Validate and ChangesFrom both compare normalized copies, so stray spaces neither
 * fail validation nor count as edits. Validate keys its messages by property name, while
 * ChangesFrom uses camelCase keys holding the new values for a PATCH body. VatBillSettings is a
 * separate two-field settings object with its own defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bramemex.Core.Business;

/// <summary>Shop details — name, legal name, contacts, address, VAT/TIN/trade licence.</summary>
public sealed class BusinessProfile
{
    public string BusinessName { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string VatRegNo { get; set; } = "";
    public string Tin { get; set; } = "";
    public string TradeLicense { get; set; } = "";

    /// <summary>Trimmed, whitespace-collapsed copy, for storing/sending.</summary>
    public BusinessProfile Normalized() => new()
    {
        BusinessName = BusinessName.Trim(), LegalName = LegalName.Trim(),
        Phone = Regex.Replace(Phone.Trim(), @"\s+", " "),
        Email = Email.Trim().ToLowerInvariant(), Address = Address.Trim(),
        VatRegNo = VatRegNo.Trim(), Tin = Tin.Trim(), TradeLicense = TradeLicense.Trim()
    };

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.CultureInvariant);
    private static readonly Regex PhoneChars = new(@"^\+?[0-9 ()\-]+$", RegexOptions.CultureInvariant);

    /// <summary>Every rule violation on the form (empty = saveable). Keyed by the settings field name; values are shop-owner friendly messages.</summary>
    public Dictionary<string, string> Validate()
    {
        var p = Normalized();
        var errors = new Dictionary<string, string>();
        // Length is measured after trimming, so "  A " counts as one character and fails.
        if (p.BusinessName.Length < 2) errors["BusinessName"] = "Enter the business name (at least 2 letters).";
        else if (p.BusinessName.Length > 120) errors["BusinessName"] = "Keep the name under 120 characters.";
        if (p.LegalName.Length > 160) errors["LegalName"] = "Keep the legal name under 160 characters.";
        if (p.Phone.Length > 0)
        {
            // Only digits count toward the 6–15 range. Spaces, brackets, dashes and a leading plus
            // pass PhoneChars but are not counted.
            var digits = p.Phone.Count(char.IsDigit);
            if (!PhoneChars.IsMatch(p.Phone) || digits < 6 || digits > 15)
                errors["Phone"] = "Enter a phone number, e.g. 01712 345678 or +880 1712 345678.";
        }
        // An empty email is allowed; a non-empty one must fit 191 characters and match
        // EmailPattern.
        if (p.Email.Length > 0 && (p.Email.Length > 191 || !EmailPattern.IsMatch(p.Email)))
            errors["Email"] = "Enter an email like shop@example.com.";
        if (p.Address.Length > 500) errors["Address"] = "Keep the address under 500 characters.";
        // The three registration numbers share a single 40-character limit, each reported under
        // its own key.
        foreach (var (code, value) in new[] { ("VatRegNo", p.VatRegNo), ("Tin", p.Tin), ("TradeLicense", p.TradeLicense) })
            if (value.Length > 40) errors[code] = "Keep this under 40 characters.";
        return errors;
    }

    /// <summary>The minimal PATCH body — only the fields that actually changed.</summary>
    public Dictionary<string, string> ChangesFrom(BusinessProfile before)
    {
        var now = Normalized();
        var was = before.Normalized();
        var changes = new Dictionary<string, string>();
        // A field is included only when its normalized value differs. Clearing a field therefore
        // sends an empty string rather than leaving the key out.
        void Add(string key, string a, string b) { if (a != b) changes[key] = a; }
        Add("businessName", now.BusinessName, was.BusinessName);
        Add("legalName", now.LegalName, was.LegalName);
        Add("phone", now.Phone, was.Phone);
        Add("email", now.Email, was.Email);
        Add("address", now.Address, was.Address);
        Add("vatRegNo", now.VatRegNo, was.VatRegNo);
        Add("tin", now.Tin, was.Tin);
        Add("tradeLicense", now.TradeLicense, was.TradeLicense);
        return changes;
    }
}

/// <summary>VAT bill (Mushak) settings: whether the shop issues VAT bills, and whether to print one with the receipt.</summary>
public sealed class VatBillSettings
{
    public string Registration { get; set; } = "vat";
    public bool MushakOnReceipt { get; set; } = true;
}
