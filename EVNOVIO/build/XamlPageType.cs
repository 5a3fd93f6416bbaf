using System;
using System.Linq;
using Windows.UI.Xaml.Markup;

namespace EVNOVIO
{
    /// <summary>
    /// The XAML type information that the XAML compiler generates for each page: Frame.Navigate asks
    /// the application (IXamlMetadataProvider) for it and creates the page through ActivateInstance.
    /// Built-in types are left to the system provider (null here).
    /// </summary>
    internal sealed class XamlPageType : IXamlType
    {
        private XamlPageType(Type type)
        {
            UnderlyingType = type;
        }

        public static IXamlType Find(Type[] pages, Type type) => pages.Contains(type) ? new XamlPageType(type) : null;

        public static IXamlType Find(Type[] pages, string fullName) => pages.Where(page => page.FullName == fullName).Select(page => new XamlPageType(page)).FirstOrDefault();

        public Type UnderlyingType { get; }

        public string FullName => UnderlyingType.FullName;

        public IXamlType BaseType => null;

        public IXamlType BoxedType => null;

        public IXamlMember ContentProperty => null;

        public bool IsArray => false;

        public bool IsBindable => false;

        public bool IsCollection => false;

        public bool IsConstructible => true;

        public bool IsDictionary => false;

        public bool IsMarkupExtension => false;

        public IXamlType ItemType => null;

        public IXamlType KeyType => null;

        public object ActivateInstance() => Activator.CreateInstance(UnderlyingType);

        public void AddToMap(object instance, object key, object value) => throw new NotSupportedException();

        public void AddToVector(object instance, object value) => throw new NotSupportedException();

        public object CreateFromString(string value) => throw new NotSupportedException();

        public IXamlMember GetMember(string name) => null;

        public void RunInitializer()
        {
        }
    }
}
