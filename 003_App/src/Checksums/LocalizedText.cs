/*
 * Gives lazy access to a resource set through one static ResourceManager, built from the base name
 * "A.A" in this class's own assembly, and holds a settable static culture.
 */
namespace Checksums {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class LocalizedText {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal LocalizedText() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created on the first read and cached in the static field, so
                // later reads return the same instance.
                if ((LocalizedText.resourceMan == null)) {
                    LocalizedText.resourceMan = new global::System.Resources.ResourceManager("A.A", typeof(LocalizedText).Assembly);
                }
                return LocalizedText.resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Stays null until a caller sets it, and nothing in this class reads it.
                return LocalizedText.resourceCulture;
            }
            set {
                LocalizedText.resourceCulture = value;
            }
        }
    }
}
