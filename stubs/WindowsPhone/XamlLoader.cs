// Stand-in for the Windows Phone platform: the runtime XAML loader behind Application.LoadComponent.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
  /// <summary>
  /// Builds the object tree of a page's XAML: element → stand-in type, attribute → property or event
  /// handler of the component, attached property → static SetX, x:Name → the component's names,
  /// property elements, content property, {StaticResource} and {Binding Path}. An attribute or
  /// property element with no member here is passed over.
  /// </summary>
  internal static class XamlLoader
  {
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly Dictionary<string, Type> PresentationTypes = typeof(UIElement).Assembly.GetTypes()
      .Where(t => t.IsPublic && t.Namespace != null && t.Namespace.StartsWith("System.Windows"))
      .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

    private class Context
    {
      public object Component;
      public FrameworkElement Scope;
      public readonly List<object> Created = new List<object>();
      public readonly List<FrameworkElement> Stack = new List<FrameworkElement>();
    }

    public static void LoadComponent(object component, Uri uri)
    {
      string address = uri.OriginalString.TrimStart('/');
      int separator = address.IndexOf(";component/", StringComparison.Ordinal);
      Assembly assembly = Assembly.Load(address.Substring(0, separator));
      string path = address.Substring(separator + ";component/".Length);
      using (Stream stream = assembly.GetManifestResourceStream(path))
      {
        if (stream == null)
          throw new IOException("no XAML resource " + path + " in " + assembly.GetName().Name);
        XElement root = XDocument.Load(stream).Root;
        var context = new Context { Component = component, Scope = component as FrameworkElement ?? new FrameworkElement() };
        Build(root, component, context);
      }
    }

    public static object LoadTemplate(FrameworkTemplate template, object dataContext)
    {
      var context = new Context { Component = template.Scope, Scope = template.Scope };
      object content = Build(template.Content, null, context);
      foreach (FrameworkElement element in context.Created.OfType<FrameworkElement>())
        element.DataContext = dataContext;
      return content;
    }

    private static object Build(XElement element, object instance, Context context)
    {
      Type type = instance != null ? instance.GetType() : ResolveType(element.Name, context);
      object target = instance ?? Activator.CreateInstance(type);
      context.Created.Add(target);
      if (target is DependencyObject && instance == null)
        ((DependencyObject)target).Scope = context.Scope;
      if (target is FrameworkTemplate)
      {
        ((FrameworkTemplate)target).Content = element.Elements().FirstOrDefault();
        ((FrameworkTemplate)target).Scope = context.Scope;
        return target;
      }
      if (target is Style)
        return target;

      var frameworkElement = target as FrameworkElement;
      if (frameworkElement != null)
        context.Stack.Add(frameworkElement);
      foreach (XAttribute attribute in element.Attributes())
        ApplyAttribute(target, type, attribute, context);
      foreach (XElement child in element.Elements())
        ApplyChild(target, type, child, context);
      if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
      {
        PropertyInfo content = ContentProperty(type);
        if (content != null)
          SetProperty(target, content, element.Value.Trim());
      }
      var items = target as Controls.ItemsControl;
      if (items != null && items.ItemsSource == null && items.Items.Count > 0)
        items.Refresh();
      if (frameworkElement != null)
        context.Stack.RemoveAt(context.Stack.Count - 1);
      return target;
    }

    private static void ApplyAttribute(object target, Type type, XAttribute attribute, Context context)
    {
      if (attribute.IsNamespaceDeclaration)
        return;
      string name = attribute.Name.LocalName;
      if (attribute.Name.Namespace == X || (name == "Name" && attribute.Name.Namespace == XNamespace.None))
      {
        if (name == "Name")
        {
          context.Scope.RegisterName(attribute.Value, target);
          PropertyInfo nameProperty = type.GetProperty("Name");
          if (nameProperty != null && nameProperty.CanWrite)
            nameProperty.SetValue(target, attribute.Value);
        }
        return;
      }
      if (name.Contains('.'))
      {
        string[] parts = name.Split('.');
        Type owner = ResolveType(XName.Get(parts[0], attribute.Name.Namespace == XNamespace.None ? Presentation.NamespaceName : attribute.Name.NamespaceName), context, false);
        MethodInfo setter = owner == null ? null : owner.GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
        if (setter != null)
          setter.Invoke(null, new[] { target, Value(attribute.Value, setter.GetParameters()[1].ParameterType, context) });
        return;
      }
      EventInfo eventInfo = type.GetEvent(name);
      if (eventInfo != null)
      {
        MethodInfo handler = context.Component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, context.Component, handler));
        return;
      }
      PropertyInfo property = type.GetProperty(name);
      if (property == null || !property.CanWrite)
        return;
      string text = attribute.Value;
      if (text.StartsWith("{Binding"))
      {
        string path = text.Substring(8).TrimEnd('}').Trim();
        ((FrameworkElement)target).AddBinding(property, path.StartsWith("Path=") ? path.Substring(5) : path);
        return;
      }
      // A {TemplateBinding} leaves the property unset here, whereas in Silverlight it ties the
      // property to the named property of the templated control.
      if (text.StartsWith("{TemplateBinding"))
        return;
      SetProperty(target, property, Value(text, property.PropertyType, context));
    }

    private static void ApplyChild(object target, Type type, XElement child, Context context)
    {
      string name = child.Name.LocalName;
      if (!name.Contains('.'))
      {
        PropertyInfo content = ContentProperty(type);
        if (content != null)
          AddOrSet(target, content, Build(child, null, context));
        return;
      }
      string[] parts = name.Split('.');
      Type owner = ResolveType(XName.Get(parts[0], child.Name.NamespaceName), context, false);
      PropertyInfo property = owner != null && owner.IsAssignableFrom(type) ? type.GetProperty(parts[1]) : null;
      if (property != null)
      {
        if (property.PropertyType == typeof(ResourceDictionary))
        {
          var resources = (ResourceDictionary)property.GetValue(target);
          foreach (XElement item in child.Elements())
          {
            object key = (string)item.Attribute(X + "Key") ?? (string)item.Attribute(X + "Name");
            resources.Add(key, Build(item, null, context));
          }
        }
        else
        {
          foreach (XElement item in child.Elements())
            AddOrSet(target, property, Build(item, null, context));
        }
        return;
      }
      MethodInfo setter = owner == null ? null : owner.GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
      if (setter != null && child.HasElements)
        setter.Invoke(null, new[] { target, Build(child.Elements().First(), null, context) });
    }

    private static void AddOrSet(object target, PropertyInfo property, object value)
    {
      if (value is FrameworkElement && target is FrameworkElement)
        ((FrameworkElement)value).ParentElement = (FrameworkElement)target;
      object current = property.GetValue(target);
      if (current is IList && !(value is IList) && (!property.CanWrite || !property.PropertyType.IsInstanceOfType(value)))
        ((IList)current).Add(value);
      else
        SetProperty(target, property, value);
    }

    private static PropertyInfo ContentProperty(Type type)
    {
      var attribute = type.GetCustomAttribute<ContentPropertyAttribute>(true);
      return attribute == null ? null : type.GetProperty(attribute.Name);
    }

    internal static void SetProperty(object target, PropertyInfo property, object value)
    {
      if (property.PropertyType == typeof(string) && value != null && !(value is string))
        value = System.Convert.ToString(value, CultureInfo.CurrentCulture);
      else if (value is string && property.PropertyType != typeof(string) && property.PropertyType != typeof(object))
        value = Convert((string)value, property.PropertyType);
      else if (value != null && !property.PropertyType.IsInstanceOfType(value) && value is IConvertible && Nullable.GetUnderlyingType(property.PropertyType) == null)
        value = System.Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
      if (property.CanWrite)
        property.SetValue(target, value);
    }

    /// <summary>The value a {Binding Path} reads from a DataContext.</summary>
    internal static object Evaluate(object dataContext, string path)
    {
      object value = dataContext;
      foreach (string step in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
      {
        PropertyInfo property = value == null ? null : value.GetType().GetProperty(step);
        value = property == null ? null : property.GetValue(value);
      }
      return value;
    }

    private static object Value(string text, Type type, Context context)
    {
      if (text.StartsWith("{StaticResource "))
        return Resource(text.Substring(16).TrimEnd('}').Trim(), context);
      return Convert(text, type);
    }

    private static object Resource(string key, Context context)
    {
      for (int i = context.Stack.Count - 1; i >= 0; i--)
        if (context.Stack[i].Resources.Contains(key))
          return context.Stack[i].Resources[key];
      if (context.Scope.Resources.Contains(key))
        return context.Scope.Resources[key];
      return Application.Current.Resources[key];
    }

    /// <summary>Plain conversions of attribute text to a property's type.</summary>
    internal static object Convert(string text, Type type)
    {
      Type underlying = Nullable.GetUnderlyingType(type) ?? type;
      if (underlying == typeof(string) || underlying == typeof(object))
        return text;
      if (underlying.IsEnum)
        return Enum.Parse(underlying, text, true);
      if (underlying.IsPrimitive)
        return System.Convert.ChangeType(text, underlying, CultureInfo.InvariantCulture);
      if (underlying == typeof(Uri))
        return new Uri(text, UriKind.RelativeOrAbsolute);
      if (underlying == typeof(TimeSpan))
        return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
      if (underlying.IsAssignableFrom(typeof(Media.Imaging.BitmapImage)))
        return new Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
      if (underlying.IsAssignableFrom(typeof(SolidColorBrush)))
        return new SolidColorBrush(Color.Parse(text));
      PropertyInfo named = underlying.GetProperty(text, BindingFlags.Public | BindingFlags.Static);
      if (named != null)
        return named.GetValue(null);
      ConstructorInfo constructor = underlying.GetConstructor(new[] { typeof(string) }) ?? underlying.GetConstructor(new[] { typeof(object) });
      if (constructor != null)
        return constructor.Invoke(new object[] { text });
      throw new FormatException("cannot read \"" + text + "\" as " + type.Name);
    }

    private static Type ResolveType(XName name, Context context, bool required = true)
    {
      Type type = null;
      if (name.Namespace == Presentation)
        PresentationTypes.TryGetValue(name.LocalName, out type);
      else if (name.NamespaceName.StartsWith("clr-namespace:"))
      {
        string full = name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName;
        type = FindType(full, context.Component.GetType().Assembly);
      }
      if (type == null && required)
        throw new TypeLoadException("no type for XAML element " + name);
      return type;
    }

    private static Type FindType(string fullName, Assembly componentAssembly)
    {
      Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
      if (type != null)
        return type;
      foreach (AssemblyName reference in componentAssembly.GetReferencedAssemblies())
      {
        type = Assembly.Load(reference).GetType(fullName);
        if (type != null)
          return type;
      }
      return null;
    }
  }

  /// <summary>The phone theme's resources that the app's XAML and code name, with plain values.</summary>
  internal static class Theme
  {
    public static readonly ResourceDictionary Resources = new ResourceDictionary();

    static Theme()
    {
      // Foreground is always white and background always black here, as in the phone's dark theme;
      // on a phone these brushes follow the user's light or dark theme, and the accent brush
      // follows the chosen accent colour.
      Resources.Add("PhoneForegroundBrush", new SolidColorBrush(Colors.White));
      Resources.Add("PhoneBackgroundBrush", new SolidColorBrush(Colors.Black));
      Resources.Add("PhoneSubtleBrush", new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
      Resources.Add("PhoneAccentBrush", new SolidColorBrush(Color.FromArgb(0xFF, 0x1B, 0xA1, 0xE2)));
    }
  }
}
