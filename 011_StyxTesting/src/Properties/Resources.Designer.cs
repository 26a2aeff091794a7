namespace Styx.Testing.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), System.Diagnostics.DebuggerNonUserCodeAttribute(), System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Styx.Testing.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        internal static string Msg_EqualValuesExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_EqualValuesExpected", resourceCulture);
            }
        }
        internal static string Msg_FalseValueExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_FalseValueExpected", resourceCulture);
            }
        }
        internal static string Msg_NotEqualValuesExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_NotEqualValuesExpected", resourceCulture);
            }
        }
        internal static string Msg_NotNullValueExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_NotNullValueExpected", resourceCulture);
            }
        }
        internal static string Msg_NotSameValuesExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_NotSameValuesExpected", resourceCulture);
            }
        }
        internal static string Msg_NullValueExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_NullValueExpected", resourceCulture);
            }
        }
        internal static string Msg_SameValuesExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_SameValuesExpected", resourceCulture);
            }
        }
        internal static string Msg_TestFailed
        {
            get
            {
                return ResourceManager.GetString("Msg_TestFailed", resourceCulture);
            }
        }
        internal static string Msg_TrueValueExpected
        {
            get
            {
                return ResourceManager.GetString("Msg_TrueValueExpected", resourceCulture);
            }
        }
        internal static string Msg_Value
        {
            get
            {
                return ResourceManager.GetString("Msg_Value", resourceCulture);
            }
        }
        internal static string Msg_Value1
        {
            get
            {
                return ResourceManager.GetString("Msg_Value1", resourceCulture);
            }
        }
        internal static string Msg_Value2
        {
            get
            {
                return ResourceManager.GetString("Msg_Value2", resourceCulture);
            }
        }
        internal static string Tmp_ArrayValue
        {
            get
            {
                return ResourceManager.GetString("Tmp_ArrayValue", resourceCulture);
            }
        }
        internal static string Tmp_ExceptionExpected
        {
            get
            {
                return ResourceManager.GetString("Tmp_ExceptionExpected", resourceCulture);
            }
        }
        internal static string Tmp_InstanceOfExpected
        {
            get
            {
                return ResourceManager.GetString("Tmp_InstanceOfExpected", resourceCulture);
            }
        }
        internal static string Tmp_NotInstanceOfExpected
        {
            get
            {
                return ResourceManager.GetString("Tmp_NotInstanceOfExpected", resourceCulture);
            }
        }
    }
}
