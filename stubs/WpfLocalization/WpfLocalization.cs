// Stand-in for the WpfLocalization library (resx-backed translation for WPF markup), which no registry
// serves. It has only what the desktop program (002_SSH) uses: TranslationManager.Instance.TranslationProvider,
// ResxTranslationProvider(ResourceManager) and the TranslateExtension base with its designer hook.
using System;
using System.ComponentModel;
using System.Resources;
using System.Windows;
using System.Windows.Markup;

namespace WpfLocalization
{
    public interface ITranslationProvider
    {
        object Translate(string key);
    }

    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        public object Translate(string key)
        {
            return _resourceManager.GetString(key);
        }
    }

    public class TranslationManager
    {
        public static readonly TranslationManager Instance = new TranslationManager();

        public ITranslationProvider TranslationProvider { get; set; }
    }

    /// <summary>{Translate Key=Name} gives the provider's text for Name, or Name itself when it has none.</summary>
    public abstract class TranslateExtension : MarkupExtension
    {
        public string Key { get; set; }

        protected virtual void InitializeProviderForDesigner()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                InitializeProviderForDesigner();
            }
            ITranslationProvider provider = TranslationManager.Instance.TranslationProvider;
            return (provider != null ? provider.Translate(Key) : null) ?? Key;
        }
    }
}
