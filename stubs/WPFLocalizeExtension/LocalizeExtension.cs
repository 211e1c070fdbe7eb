// Stand-in for the WPFLocalizeExtension library (not served by any registry here): only the
// members BatteryTester_BT1100 calls. A key is "Assembly:Dictionary:Key"; texts come from the
// ResourceManager "Assembly.Dictionary" in that assembly, images from the WPF resource
// pack://application:,,,/Assembly;component/Dictionary/Key.png.
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsDefinition("http://schemas.root-project.org/xaml/presentation", "WPFLocalizeExtension.Extensions")]

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
    }
}

namespace WPFLocalizeExtension.Extensions
{
    /// <summary>
    ///     A plain class (no WPF base), so that texts also resolve where WPF does not run.
    /// </summary>
    public class LocTextExtension
    {
        private readonly string[] arrKey;

        public LocTextExtension(string key)
        {
            arrKey = key.Split(':');
        }

        public bool ResolveLocalizedValue(out string resolvedValue)
        {
            ResourceManager objManager = new ResourceManager(arrKey[0] + "." + arrKey[1], Assembly.Load(arrKey[0]));
            resolvedValue = objManager.GetString(arrKey[2], Engine.LocalizeDictionary.Instance.Culture);
            return resolvedValue != null;
        }
    }

    public class LocImageExtension : MarkupExtension
    {
        private readonly string[] arrKey;

        public LocImageExtension(string key)
        {
            arrKey = key.Split(':');
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new BitmapImage(new Uri(string.Format("pack://application:,,,/{0};component/{1}/{2}.png", arrKey)));
        }

        public bool SetBinding(DependencyObject target, object property)
        {
            target.SetValue((DependencyProperty)property, ProvideValue(null));
            return true;
        }
    }

    /// <summary>
    ///     lex:Loc, used here on Image.Source only.
    /// </summary>
    public class LocExtension : LocImageExtension
    {
        public LocExtension(string key) : base(key)
        {
        }
    }
}
