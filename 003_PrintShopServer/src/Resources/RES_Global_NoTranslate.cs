/*
 * Supplies one string resource, ServiceName, read by key from the embedded resource set named
 * after this class in its own assembly. A ResourceManager is built on first use and cached, and
 * every lookup goes through it. The Culture property sets which culture lookups use; while it is
 * null, ResourceManager falls back to the current UI culture.
 */
using System.Text;

namespace PrintShopServer.Resources {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class RES_Global_NoTranslate {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal RES_Global_NoTranslate() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Built only on the first read; later reads return the same cached manager.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PrintShopServer.Resources.RES_Global_NoTranslate", typeof(RES_Global_NoTranslate).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ServiceName {
            get {
                // Looked up again on each read, so a change to Culture takes effect on the next
                // access. GetString returns null if the key is absent.
                return ResourceManager.GetString("ServiceName", resourceCulture);
            }
        }
    }
}
