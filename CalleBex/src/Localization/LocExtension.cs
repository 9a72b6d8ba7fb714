/*
 * Supplies XAML text that follows the UI language. Instead of a fixed string, it returns a one-way
 * binding to the localization manager's indexer, and that indexer's "Item[]" change notice makes
 * each binding re-read after a switch.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CalleBex.Localization
{
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string? Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key))
            {
                return string.Empty;
            }

            // For key Foo the path is "[Foo]"; if the binding cannot resolve, the key itself is
            // shown.
            var binding = new Binding("[" + Key + "]")
            {
                Source = LocalizationManager.Instance,
                Mode = BindingMode.OneWay,
                FallbackValue = Key
            };

            return binding.ProvideValue(serviceProvider);
        }
    }
}
