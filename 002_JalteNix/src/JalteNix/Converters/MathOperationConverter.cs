/*
 * Applies arithmetic to a bound double in WPF bindings: the converter parameter supplies an
 * optional leading operator and a numeric operand, and the result is the value combined with that
 * operand.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalteNix.Converters
{
  class MathOperationConverter : IValueConverter
  {
    /// <summary>
    /// Returns null if the value is not the expected type.
    /// Usage examples:
    ///   Converter={converters:MathOperationConverter}, ConverterParameter=5,05
    ///   Converter={converters:MathOperationConverter}, ConverterParameter=*5.05
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is double))
        return null;

      double val = (double)value;
      string param = (parameter ?? "").ToString();

      // Only the first character is checked, so "-5" means subtract 5 rather than add negative
      // five.
      bool paramContainsOperator = param.StartsWith("*") || param.StartsWith("/") || param.StartsWith("-") || param.StartsWith("+");
      string @operator = paramContainsOperator ? param.Substring(0, 1) : "+";
      string operStr = paramContainsOperator ? param.Substring(1) : param;

      double operand;
      // Commas become dots before invariant parsing, so "5,05" and "5.05" both give 5.05; an
      // unparsable operand yields null.
      if (!Double.TryParse(operStr.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out operand))
        return null;

      return @operator == "+" ? val + operand :
             @operator == "-" ? val - operand :
             @operator == "*" ? val * operand :
             @operator == "/" ? val / operand : val;
    }

    /// <summary>Not supported.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
