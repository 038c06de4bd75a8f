using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Sales
{
    public sealed record Customer(string Id, string Name, string? TaxId = null, string? Phone = null)
    {
        public const string Letter = "C";
        public const int MaxTaxIdLength = 20;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SealedTaxId { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TaxIdShown { get; init; }

        /// <summary>
        /// A record that has only the masked form still counts as having a tax ID.
        /// </summary>
        public bool HasTaxId => TaxIdShown is not null || !string.IsNullOrWhiteSpace(TaxId);
        public bool HasClearTaxId => !string.IsNullOrWhiteSpace(TaxId);
        public string? MaskedTaxId => TaxIdShown ?? (HasClearTaxId ? Mask(TaxId!.Trim()) : null);

        /// <summary>
        /// The same customer minus the certificate number: what goes on a sale, not what the file
        /// holds about the person.
        /// </summary>
        public Customer AsOnASale()
            => this with { SealedTaxId = null, TaxIdShown = HasTaxId ? MaskedTaxId : null, TaxId = null };

        /// <summary>
        /// Why a typed certificate number cannot be kept, or <c>null</c> when it can - the rule both the
        /// place that stores it and the places that take one in check, so what one will not keep neither will
        /// list. Spaces, dashes, slashes and dots are allowed because the pink forms are written either way:
        /// <c>123-45-6789</c>, <c>123/45/6789</c>.
        /// </summary>
        public static string? TaxIdProblem(string? typed)
        {
            var number = typed?.Trim() ?? string.Empty;
            if (number.Length is 0) return "Type the resale or exemption certificate number.";
            if (number.Length > MaxTaxIdLength)
                return $"A certificate number is at most {MaxTaxIdLength} letters and digits.";
            // The second test rejects input made only of separators, such as "--".
            if (!number.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '/')
                || !number.Any(char.IsAsciiLetterOrDigit))
                return "A certificate number is letters and digits - spaces, dashes, slashes and dots are fine.";
            return null;
        }

        /// <summary>
        /// The same customer with their certificate number sealed under the company secrets key and the
        /// clear number not kept at all. <paramref name="typed"/> is what they said at the register; a
        /// message saying so is raised when the number cannot be kept - it is not a pink form number, or
        /// there is no secrets key to seal it under - so the number is never on the file in clear.
        /// </summary>
        public Customer WithTaxIdSealed(string typed, JalmeTia.Core.Security.ISecretProtector secrets)
        {
            ArgumentNullException.ThrowIfNull(typed);
            if (TaxIdProblem(typed) is { } problem) throw new TaxIdRefusedException(problem);
            if (JalmeTia.Core.Sales.TaxId.CannotSealReason(secrets) is { } reason) throw new TaxIdRefusedException(reason);
            var number = typed.Trim();
            var sealed_ = secrets.Protect(number);
            // The sealed text must carry the keyring's seal mark, must not end in the clear
            // number, and must open back to exactly the typed number; if any of these fails,
            // nothing is stored.
            if (!JalmeTia.Core.Security.CompanyKeyring.IsSealed(sealed_) || sealed_.EndsWith(number, StringComparison.Ordinal)
                || secrets.Unprotect(sealed_) != number)
                throw new TaxIdRefusedException("The tax ID could not be sealed on this register, so it was not kept.");
            // Only the sealed and masked forms are kept, so the record never holds the clear
            // number from here on.
            return this with { TaxId = null, SealedTaxId = sealed_, TaxIdShown = Mask(number) };
        }

        /// <summary>The same customer with any tax-ID value cleared, masked or sealed.</summary>
        public Customer WithoutTaxId() => this with { TaxId = null, SealedTaxId = null, TaxIdShown = null };

        /// <summary>
        /// What disqualifies this customer from being kept - a clear number on it is refused rather
        /// than stored - or <c>null</c> when the customer may be kept.
        /// </summary>
        public string? StoredProblem()
        {
            if (HasClearTaxId)
                return "A customer's tax ID is only ever kept sealed under the company secrets key; this one is not, so it was not kept.";
            // A sealed number needs its masked form beside it, because MaskedTaxId and the sale
            // copy show only TaxIdShown.
            if (SealedTaxId is not null && (!JalmeTia.Core.Security.CompanyKeyring.IsSealed(SealedTaxId) || string.IsNullOrWhiteSpace(TaxIdShown)))
                return "A customer's tax ID on file needs its sealed number and its masked form.";
            // A mask with nothing sealed behind it would make HasTaxId true for a number that
            // cannot be recovered.
            if (SealedTaxId is null && TaxIdShown is not null)
                return "There is a masked tax ID but no tax ID.";
            return null;
        }

        public bool Matches(string? text)
        {
            // Blank or null search text matches every customer.
            text = text?.Trim() ?? string.Empty;
            return text.Length is 0
                || Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || Id.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                || WithoutRegister(Id).StartsWith(text, StringComparison.OrdinalIgnoreCase)
                || Phone?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// The part of an ID after its register, or the whole ID when it has none.
        private static string WithoutRegister(string id)
        {
            var dash = id.IndexOf('-');
            // The text before the dash must be all digits, so "2-C1012" becomes "C1012", while
            // "AB-12" and a leading dash keep the whole ID.
            return dash > 0 && id[..dash].All(char.IsAsciiDigit) ? id[(dash + 1)..] : id;
        }

        /// <summary>
        /// Only the masked form is printed, so logging a customer never shows the clear number.
        /// </summary>
        public override string ToString()
            => $"Customer {{ Id = {Id}, TaxId = {MaskedTaxId ?? "none"} }}";

        /// <summary>
        /// A certificate number with only its last four letters and digits shown, every earlier letter
        /// or digit starred and every other character left alone: "12-34-56789" reads "**-**-*6789".
        /// </summary>
        public static string Mask(string id)
        {
            ArgumentNullException.ThrowIfNull(id);
            // A number with four or fewer letters and digits comes back unchanged.
            var reveal = 4;
            var masked = id.ToCharArray();
            for (var i = masked.Length - 1; i >= 0; i--)
            {
                // Only letters and digits count toward the four shown or get starred, so
                // separators keep their places in the masked form.
                if (!char.IsLetterOrDigit(masked[i])) continue;
                if (reveal > 0) reveal--;
                else masked[i] = '*';
            }
            return new string(masked);
        }

        /// <summary>
        /// The next ID in this mall's register-tagged form - "{register}-C{number}", for example "2-C1012" -:
        /// one past the highest number any of the existing IDs ends in, and never below 1001. An ID that
        /// ends in no number is ignored.
        /// </summary>
        public static string NextNumber(IEnumerable<Customer> customers, int register)
        {
            ArgumentNullException.ThrowIfNull(customers);
            ArgumentOutOfRangeException.ThrowIfLessThan(register, 1);
            // Starting at 1000 makes the first ID 1001 when no existing ID ends in a number, or
            // when the list is empty.
            long last = 1000;
            foreach (var customer in customers)
            {
                var id = customer.Id.Trim();
                var digits = id.Length;
                while (digits > 0 && char.IsAsciiDigit(id[digits - 1])) digits--;
                // NumberStyles.None takes digits only, and TryParse fails on a run too long for a
                // long, so that ID is skipped instead of throwing. "2-C1012" gives 1012, while "C"
                // or "2-C" give nothing.
                if (digits < id.Length && long.TryParse(id[digits..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    last = Math.Max(last, number);
            }
            // The invariant culture keeps the register and the number in plain ASCII digits on
            // every register.
            return string.Create(CultureInfo.InvariantCulture, $"{register}-{Letter}{last + 1}");
        }
    }
}
