/*
 * A translate markup extension whose designer hook points the shared translation manager at the
 * project's resx resources.
 */
using System.Windows;
using SSH.Properties;
using WpfLocalization;

namespace SSH.Localization
{
    public class TranslateExtension : WpfLocalization.TranslateExtension
    {
        protected override void InitializeProviderForDesigner()
        {
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider(Resources.ResourceManager);
        }
    }
}
