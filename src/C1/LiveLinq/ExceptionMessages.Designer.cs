using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.ComponentModel;

namespace C1.LiveLinq
{
  [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [DebuggerNonUserCode]
  internal class ExceptionMessages
  {
    static System.Resources.ResourceManager resourceMan;
    static System.Globalization.CultureInfo resourceCulture;
    internal ExceptionMessages()
    {
    }
    /// <summary>
    /// Returns the cached ResourceManager instance used by this class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null)) {
          System.Resources.ResourceManager temp = new System.Resources.ResourceManager("C1.LiveLinq.AdoNet.ExceptionMessages", typeof(ExceptionMessages).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }

    /// <summary>
    /// Overrides the current thread's CurrentUICulture property for all
    /// resource lookups using this strongly typed resource class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static System.Globalization.CultureInfo Culture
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

    internal static string ColumnNotFound
    {
      get
      {
        return ResourceManager.GetString("ColumnNotFound", resourceCulture);
      }
    }

    internal static string RowIsDeleted
    {
      get
      {
        return ResourceManager.GetString("RowIsDeleted", resourceCulture);
      }
    }
  }
}
