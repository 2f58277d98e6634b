/*
 * Turns indoor unit types, descriptions and BC controller types into localized text from the
 * application's resources. The two IValueConverter classes are one-way binding wrappers around
 * TranslationHelper. Its methods build a resource key from a prefix plus the value and look that
 * key up in the resource manager.
 */
using Misaro.Data;
using Misaro.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Misaro.Data.Helpers
{
  internal class IndoorUnitTypeTranslateConverter : IValueConverter
  {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is IndoorUnitTypes)
      {
        IndoorUnitTypes unitType = (IndoorUnitTypes) value;
        return TranslationHelper.TranslateIndoorUnitType(unitType);
      }
      // Any value that is not an IndoorUnitTypes shows the undetermined text instead.
      return Resources.IndoorUnitType_Undetermined;
    }

        /// <summary>
        /// Only one-way bindings are supported; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }

  internal class IndoorUnitDescriptionTranslateConverter : IValueConverter
  {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is string description && !string.IsNullOrEmpty(description))
      {
        return TranslationHelper.TranslateIndoorUnitDescription(description);
      }
      // Null, empty and non-string values pass through unchanged.
      return value;
    }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }

  public static class TranslationHelper
  {
    public static string TranslateIndoorUnitType(IndoorUnitTypes indoorUnitType)
    {
      // For a value named Foo the key is IndoorUnitType_Foo; ResourceManager.GetString returns
      // null when no such key exists.
      string key = $"IndoorUnitType_{indoorUnitType.ToString()}";
      return Properties.Resources.ResourceManager.GetString(key);
    }

    public static string TranslateIndoorUnitDescription(string description)
    {
      string key = $"IndoorUnitDescription_{description}";
      return Properties.Resources.ResourceManager.GetString(key);
    }

    public static string TranslateBcType(BCData.BCDataType bcTypes)
    {
      switch (bcTypes)
      {
        case BCData.BCDataType.Master:
          return Properties.Resources.Abbreviation_MasterBCController;
        case BCData.BCDataType.Slave:
          return Properties.Resources.Abbreviation_SlaveBCController;
        case BCData.BCDataType.Standard:
        // Standard and any unlisted value share the standard abbreviation.
        default:
          return Properties.Resources.Abbreviation_StandardBCController;
      }
    }

    /// <summary>
    /// Dispatches on the runtime type of the subcategory; anything other than the two enums falls
    /// back to its ToString text.
    /// </summary>
    public static string TryTranslateProductSubCategory(object subCategory)
    {
      if (subCategory is IndoorUnitTypes)
      {
        IndoorUnitTypes unitType = (IndoorUnitTypes) subCategory;
        return TranslationHelper.TranslateIndoorUnitType(unitType);
      }
      if (subCategory is BCData.BCDataType bcDataType)
      {
        return TranslationHelper.TranslateBcType(bcDataType);
      }
      return subCategory.ToString();
    }
  }
}
