/*
 * Gathers every problem in an OrderRequest into a list of messages instead of throwing, so an
 * empty list means the request passed. Header fields are checked first, then each line in turn,
 * with messages prefixed by the line's zero-based index.
 */
namespace LordaNex.Enova.Contracts;

public static class OrderValidator
{
    public static IReadOnlyList<string> Validate(OrderRequest? request)
    {
        var errors = new List<string>();

        if (request is null)
        {
            errors.Add("Brak danych zamówienia.");
            // A null request yields only this one message.
            return errors;
        }

        if (string.IsNullOrWhiteSpace(request.CustomerCode))
        {
            errors.Add("Pole companyErpId jest wymagane.");
        }

        if (string.IsNullOrWhiteSpace(request.DocumentDefinition))
        {
            errors.Add("Definicja dokumentu jest wymagana.");
        }

        if (request.Items is null || request.Items.Count == 0)
        {
            errors.Add("Zamówienie musi zawierać co najmniej jedną pozycję.");
            // With no lines there is nothing to loop over, but any customer or definition errors
            // found above are still returned.
            return errors;
        }

        for (var index = 0; index < request.Items.Count; index++)
        {
            var item = request.Items[index];
            // For example, the third line gets the prefix lines[2], so a zero quantity there
            // reports "lines[2].quantity ...".
            var prefix = $"lines[{index}]";

            if (item is null)
            {
                errors.Add($"{prefix}: pozycja nie może być pusta.");
                // A null line gets one message and skips its field checks, which would otherwise
                // dereference null.
                continue;
            }

            if (string.IsNullOrWhiteSpace(item.ProductCode))
            {
                errors.Add($"{prefix}.symbol jest wymagane.");
            }

            // A quantity of zero fails, while a unit price of zero passes below; only a negative
            // price fails.
            if (item.Quantity <= 0)
            {
                errors.Add($"{prefix}.quantity musi być większe od zera.");
            }

            if (item.UnitPrice < 0)
            {
                errors.Add($"{prefix}.price_netto nie może być ujemne.");
            }

            // Both bounds are inclusive: 0 and 100 pass, while -1 and 100.5 fail.
            if (item.Discount is < 0 or > 100)
            {
                errors.Add($"{prefix}.discount musi mieścić się w zakresie 0-100.");
            }
        }

        return errors;
    }
}
