/*
 * Gives typed read access to two fixed strings, the Apache and MySQL service names, kept in the
 * embedded resource set of the same name. Both properties look up through one ResourceManager,
 * which is created on first use, and pass along the culture that callers may set through Culture.
 */
namespace PrintShopServer.Resources {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class RES_Local_NoTranslate {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal RES_Local_NoTranslate() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Built on first access and reused for every later lookup; no lock is taken around
                // it.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PrintShopServer.Resources.RES_Local_NoTranslate", typeof(RES_Local_NoTranslate).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Null unless a caller sets it, and a null culture makes each lookup use the
                // thread's current UI culture.
                return resourceCulture;
            }
            set {
                // The culture set here applies to every property of this class.
                resourceCulture = value;
            }
        }
        
        internal static string ApacheServiceName {
            get {
                // ResourceManager.GetString returns null when no entry of this name exists;
                // ApacheService passes this value to its base constructor.
                return ResourceManager.GetString("ApacheServiceName", resourceCulture);
            }
        }
        
        internal static string MySqlServiceName {
            get {
                return ResourceManager.GetString("MySqlServiceName", resourceCulture);
            }
        }
    }
}
