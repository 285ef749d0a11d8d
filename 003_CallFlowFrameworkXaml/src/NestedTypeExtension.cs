/*
 * Resolves XAML type names written as Outer.Inner to nested CLR types, which the plain type
 * extension cannot name directly.
 */
using System;
using System.Windows.Markup;

namespace CallFlowFramework.Xaml
{
    public class NestedTypeExtension : TypeExtension
    {
        public NestedTypeExtension() { }

        public NestedTypeExtension(string typeName) {
            TypeName = typeName;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IXamlTypeResolver xamlTypeResolver = (IXamlTypeResolver)
                serviceProvider.GetService(typeof(IXamlTypeResolver));

            // Splits at the first dot: for Outer.Inner, Outer is resolved through the XAML type
            // resolver, then its assembly is searched for the reflection name
            // Namespace.Outer+Inner.
            int pivot = TypeName.IndexOf('.');

            // Names without a dot are resolved as ordinary types.
            if (pivot < 0)
                return xamlTypeResolver.Resolve(TypeName);

            Type enclosingType = xamlTypeResolver.Resolve(TypeName.Substring(0, pivot));
            string nestedTypeName = enclosingType.FullName + '+' + TypeName.Substring(pivot + 1);

            return enclosingType.Assembly.GetType(nestedTypeName);
        }
    }
}
