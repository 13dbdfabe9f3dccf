/*
 * Looks up localized message strings from an embedded resource table, with one static read-only
 * property per key. Every property goes through a single ResourceManager that is created lazily.
 * Each property also passes the shared culture override to GetString, so setting Culture once
 * changes the language of all later reads. No text is cached here: each property read asks the
 * resource manager again.
 */
namespace VeldeZa {
    /// <summary>
    /// Strongly typed accessor for the "VeldeZa.Resources.IdDataErrors" table, which maps negative
    /// card-reading error codes to readable text. Each property name is the resource key with its
    /// leading minus sign turned into an underscore, because C# identifiers cannot start with '-'.
    /// For example, _10 reads key "-10". This class covers codes -2 to -27 and has no property for
    /// -1.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources_IdDataErrors {
        
        /// <summary>
        /// Created on the first read of ResourceManager and reused by every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null by default, so GetString falls back to the calling thread's current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The class holds no instance state and every member is static, so the constructor has
        /// nothing to set up.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources_IdDataErrors() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The constructor does not check that the base name exists. If it matches no
                // embedded resource, the failure surfaces at the first GetString call, not here.
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VeldeZa.Resources.IdDataErrors", typeof(Resources_IdDataErrors).Assembly);
                    resourceMan = temp;                    
                }
                return resourceMan;    
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            // Static, so a value set from one thread changes the culture used by every thread's
            // lookups.
            get {
                return resourceCulture;                
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// GetString returns null when the key is found neither in the requested culture nor in the
        /// neutral resources.
        /// </summary>
        internal static string _10 {
            get {
                return ResourceManager.GetString("-10", resourceCulture);
            }
        }

        internal static string _11 {
            get {
                return ResourceManager.GetString("-11", resourceCulture);
            }
        }

        internal static string _12 {
            get {
                return ResourceManager.GetString("-12", resourceCulture);
            }
        }

        internal static string _13 {
            get {
                return ResourceManager.GetString("-13", resourceCulture);
            }
        }

        internal static string _14 {
            get {
                return ResourceManager.GetString("-14", resourceCulture);
            }
        }

        internal static string _15 {
            get {
                return ResourceManager.GetString("-15", resourceCulture);
            }
        }

        internal static string _16 {
            get {
                return ResourceManager.GetString("-16", resourceCulture);
            }
        }

        internal static string _17 {
            get {
                return ResourceManager.GetString("-17", resourceCulture);
            }
        }

        internal static string _18 {
            get {
                return ResourceManager.GetString("-18", resourceCulture);
            }
        }

        internal static string _19 {
            get {
                return ResourceManager.GetString("-19", resourceCulture);
            }
        }

        /// <summary>
        /// Properties are ordered by the ordinal string order of their names, so _2 sits after _19
        /// and _3 after _27, not in numeric order.
        /// </summary>
        internal static string _2 {
            get {
                return ResourceManager.GetString("-2", resourceCulture);
            }
        }

        internal static string _20 {
            get {
                return ResourceManager.GetString("-20", resourceCulture);
            }
        }

        internal static string _21 {
            get {
                return ResourceManager.GetString("-21", resourceCulture);
            }
        }

        internal static string _22 {
            get {
                return ResourceManager.GetString("-22", resourceCulture);
            }
        }

        internal static string _23 {
            get {
                return ResourceManager.GetString("-23", resourceCulture);
            }
        }

        internal static string _24 {
            get {
                return ResourceManager.GetString("-24", resourceCulture);
            }
        }

        internal static string _25 {
            get {
                return ResourceManager.GetString("-25", resourceCulture);
            }
        }

        internal static string _26 {
            get {
                return ResourceManager.GetString("-26", resourceCulture);
            }
        }

        internal static string _27 {
            get {
                return ResourceManager.GetString("-27", resourceCulture);
            }
        }

        internal static string _3 {
            get {
                return ResourceManager.GetString("-3", resourceCulture);
            }
        }

        internal static string _4 {
            get {
                return ResourceManager.GetString("-4", resourceCulture);
            }
        }

        internal static string _5 {
            get {
                return ResourceManager.GetString("-5", resourceCulture);
            }
        }

        internal static string _6 {
            get {
                return ResourceManager.GetString("-6", resourceCulture);
            }
        }

        internal static string _7 {
            get {
                return ResourceManager.GetString("-7", resourceCulture);
            }
        }

        internal static string _8 {
            get {
                return ResourceManager.GetString("-8", resourceCulture);
            }
        }

        /// <summary>
        /// A code with no property here, such as -28, can only be read by passing its key string to
        /// ResourceManager.GetString directly.
        /// </summary>
        internal static string _9 {
            get {
                return ResourceManager.GetString("-9", resourceCulture);
            }
        }
    }
}
