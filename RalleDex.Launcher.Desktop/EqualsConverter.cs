/*
 * Converts between one shared bound value and each RadioButton's IsChecked: a button is checked
 * when the value's text equals its parameter's text.
 */
using System.Globalization;
using System.Windows.Data;

namespace RalleDex.Launcher.Desktop;

// Per RadioButton di una stessa sezione: il binding comune e lo ConverterParameter
// di ciascuno decidono quale opzione è attiva.
public sealed class EqualsConverter : IValueConverter
{
    // Confronto per testo tra il valore e il parametro.
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Equals(value?.ToString(), parameter?.ToString());

    /// <summary>
    /// Unchecking returns DoNothing, so only the newly checked button writes its parameter back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? parameter! : Binding.DoNothing;
}
