/*
 * Extension methods that bind a TabControl's selected tab two-way to an enum-typed property chosen
 * by a lambda. The lambda body becomes the binding path. A converter maps between enum values and
 * TabItems. The binding has no source set, so it resolves against the tab control's DataContext.
 */
namespace JalteNix.Windows
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Controls;
    using System.Windows.Data;

    using Expressions;
    using RegisterPages;

    public static class TabControlExtensionMethods
    {
        public static void SetTabEnumBinding<TModel, TEnumType>(
            this System.Windows.Controls.TabControl tabControl,
            TModel model,
            Expression<System.Func<TModel, TEnumType>> enumSelector,
            Func<TEnumType, TabItem> tabSelector)
        {
            string enumPropertyPath = enumSelector.Body.PropertyToString();
            Binding result = new Binding(enumPropertyPath)
            {
                Converter = new DelegateConverter<TEnumType, TabItem>(tabSelector, null),
                Mode = BindingMode.TwoWay
            };

            tabControl.SetBinding(
                TabControl.SelectedItemProperty,
                result);
        }

        public static void SetTabEnumBinding<TModel, TEnumType>(
            this TabControl tabControl,
            TModel model,
            Expression<Func<TModel, TEnumType>> enumSelector,
            Dictionary<TEnumType, TabItem> dict)
        {
            string enumPropertyPath = enumSelector.Body.PropertyToString();
            Binding result = new Binding(enumPropertyPath)
            {
                Converter = new DelegateConverter<TEnumType, TabItem>(
                    x =>
                    {
                        TabItem ti;
                        // An enum value with no entry converts to null, which leaves no tab
                        // selected.
                        return dict.TryGetValue(x, out ti) ? ti : null;
                    },
                    x =>
                    {
                        // The lookup scans every pair and compares tabs by reference. A tab
                        // missing from the dictionary yields default(TEnumType), the enum's zero
                        // value. If two keys share one tab, the first key in enumeration order
                        // wins.
                        var results = dict.Where(kvp => kvp.Value == x).ToArray();
                        return results.Length == 0 ? default(TEnumType) : results[0].Key;
                    }),
                Mode = BindingMode.TwoWay
            };

            tabControl.SetBinding(
                TabControl.SelectedItemProperty,
                result);
        }
    }
}
