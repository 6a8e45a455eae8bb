using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValviNor.HarvestOriginal.Services;

/// <summary>
/// One crop card of CropWorkspace. The texts are stored normalised ("1 234") when they read as a valid price;
/// otherwise they are kept as typed and Error says why. ToRule uses the last valid values, so it never throws.
/// </summary>
public sealed class CropEditor : INotifyPropertyChanged
{
    private string buyText = "", saleText = "", limitText = "";
    private decimal buy, sale;
    private bool enabled;
    private long? stock;
    private readonly Dictionary<string, string> errors = [];

    public CropEditor(CropDefinition definition, CropRule rule)
    {
        Definition = definition;
        enabled = rule.Enabled;
        buy = rule.BuyPrice;
        sale = rule.SalePrice;
        buyText = PriceMath.FormatCurrency(buy);
        saleText = PriceMath.FormatCurrency(sale);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Raised after a price or limit text changes.</summary>
    public event Action? Changed;
    public event Action? EnabledChanged;

    public CropDefinition Definition { get; }
    public string Name => Definition.Name;

    public bool Enabled
    {
        get => enabled;
        set { if (enabled == value) return; enabled = value; Notify(); EnabledChanged?.Invoke(); }
    }

    public string BuyText { get => buyText; set => SetPrice(ref buyText, ref buy, value, "Цена покупки"); }
    public string SaleText { get => saleText; set => SetPrice(ref saleText, ref sale, value, "Цена продажи"); }

    /// <summary>An empty limit means none; otherwise a whole number of pieces, grouped like prices.</summary>
    public string LimitText
    {
        get => limitText;
        set
        {
            var text = (value ?? "").Trim();
            string? error = null;
            if (text.Length > 0)
            {
                try
                {
                    var limit = PriceMath.Currency(PriceMath.Parse(text));
                    if (limit != decimal.Truncate(limit)) throw new ArgumentException("целое число штук.");
                    text = PriceMath.FormatCurrency(limit);
                }
                catch (ArgumentException ex) { error = ex.Message; }
            }
            Store(ref limitText, text, nameof(LimitText), "Лимит", error);
        }
    }

    public bool HasError => errors.Count > 0;
    public string? Error => errors.Count == 0 ? null : $"{Name}: " + string.Join(" ", errors.Select(x => $"{x.Key} — {x.Value}"));

    public bool HasStock => stock > 0;

    public void SetStock(long? quantity)
    {
        if (stock == quantity) return;
        stock = quantity;
        Notify(nameof(HasStock));
    }

    public CropRule ToRule() => new() { Enabled = enabled, BuyPrice = buy, SalePrice = sale };

    private void SetPrice(ref string field, ref decimal price, string? value, string label, [CallerMemberName] string property = "")
    {
        var text = (value ?? "").Trim();
        string? error = null;
        try { price = PriceMath.Currency(PriceMath.Parse(text)); text = PriceMath.FormatCurrency(price); }
        catch (ArgumentException ex) { error = ex.Message; }
        Store(ref field, text, property, label, error);
    }

    private void Store(ref string field, string text, string property, string label, string? error)
    {
        var hadError = errors.ContainsKey(label);
        if (error is null) errors.Remove(label); else errors[label] = error;
        var changed = field != text || hadError != (error is not null) || error is not null;
        field = text;
        // Raised even when the stored text stays the same, so a box that showed "01 000" reloads as "1 000".
        Notify(property); Notify(nameof(HasError)); Notify(nameof(Error));
        if (changed) Changed?.Invoke();
    }

    private void Notify([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new(name));
}
