/*
 * Checks an order request and returns every problem it finds as a Polish message, so a caller sees
 * all header and line errors together instead of only the first. An empty list means the request
 * passed.
 */
#pragma warning disable SA1629

namespace LordaNex.Sync.Contracts;

public static class OrderValidator
{
    public static IReadOnlyList<string> Validate(OrderRequest? request)
    {
        var errors = new List<string>();
        // A null request yields a single error and stops here, since none of its fields can be
        // read.
        if (request is null)
        {
            errors.Add("Brak danych zamówienia.");
            return errors;
        }

        if (string.IsNullOrWhiteSpace(request.CurrencyIso))
        {
            errors.Add("Pole currency_iso jest wymagane.");
        }

        if (string.IsNullOrWhiteSpace(request.CustomerCode))
        {
            errors.Add("Pole companyErpId jest wymagane.");
        }

        if (string.IsNullOrWhiteSpace(request.DocumentDefinition))
        {
            errors.Add("Definicja dokumentu jest wymagana.");
        }

        // Each extraFields entry is checked. The null-value check catches dictionaries that hold
        // null at runtime despite the non-nullable string type.
        foreach (var entry in request.ExtraFields)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                errors.Add("Kod w extraFields nie może być pusty.");
            }

            if (entry.Value is null)
            {
                errors.Add($"extraFields['{entry.Key}'] musi być tekstem.");
            }
        }

        // Missing or empty lines end validation here, but header errors collected so far are kept.
        if (request.Items is null || request.Items.Count == 0)
        {
            errors.Add("Zamówienie musi zawierać co najmniej jedną pozycję.");
            return errors;
        }

        for (var i = 0; i < request.Items.Count; i++)
        {
            var item = request.Items[i];
            // Messages name a line by its zero-based index, so the third line reports as lines[2].
            var path = $"lines[{i}]";
            if (item is null)
            {
                errors.Add($"{path}: pozycja nie może być pusta.");
                // A null line gets one message and the loop moves on, since its fields can't be
                // read.
                continue;
            }

            if (string.IsNullOrWhiteSpace(item.ProductCode))
            {
                errors.Add($"{path}.symbol jest wymagane.");
            }

            if (item.Quantity <= 0)
            {
                errors.Add($"{path}.quantity musi być większe od zera.");
            }

            // Either price is enough, and setting both passes; only both missing is rejected.
            if (item.UnitPriceNet is null && item.UnitPriceGross is null)
            {
                errors.Add($"{path}: wymagane jest price_netto lub price_brutto.");
            }

            if (item.UnitPriceNet is < 0)
            {
                errors.Add($"{path}.price_netto nie może być ujemne.");
            }

            if (item.UnitPriceGross is < 0)
            {
                errors.Add($"{path}.price_brutto nie może być ujemne.");
            }

            // Discount is a percentage: 0 and 100 pass, while -1 or 100.5 fail.
            if (item.Discount is < 0 or > 100)
            {
                errors.Add($"{path}.discount musi mieścić się w zakresie 0-100.");
            }
        }

        return errors;
    }
}
