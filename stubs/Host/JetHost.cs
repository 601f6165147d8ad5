// Stand-in for the vendor's component host: finds the parts of the program, switches on their zones,
// creates the components that the entry points ask for and runs those entry points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Parts;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Console;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Environment
{
  /// <summary>
  /// Marks a static method that the host runs once the components are in place.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class PublicStaticIntMainAttribute : Attribute
  {
  }

  public sealed class ProductCanBeStartedVerdict
  {
    private readonly bool myIsWithErrors;

    public ProductCanBeStartedVerdict(bool isWithErrors)
    {
      myIsWithErrors = isWithErrors;
    }

    public bool IsWithErrors()
    {
      return myIsWithErrors;
    }
  }
}

namespace JetBrains.Application.Environment.HostParameters
{
  public sealed class HostInfo
  {
    private HostInfo()
    {
    }

    public static HostInfo CreateForCurrentWave(string hostName)
    {
      return new HostInfo();
    }
  }
}

namespace JetBrains.Application.Parts
{
  /// <summary>
  /// An object that the program itself adds to the components.
  /// </summary>
  public sealed class CustomComponentHostMixin
  {
    public readonly Func<object> Create;

    public CustomComponentHostMixin(Func<object> create)
    {
      Create = create;
    }
  }
}

namespace JetBrains.Application.BuildScript.Application
{
  public static class JetHostPackagesEx
  {
    /// <summary>
    /// The parts are the public types of the assembly and of the assemblies it references that lie in
    /// its folder. The last argument is taken for the caller's signature and not used.
    /// </summary>
    public static Hosting.JetHost OnPackagesInFlatFolderOfAssembly(this Hosting.JetHost host, Assembly assembly, object unused)
    {
      var folder = Path.GetDirectoryName(assembly.Location);
      host.Assemblies.Add(assembly);
      foreach (var reference in assembly.GetReferencedAssemblies())
      {
        if (File.Exists(Path.Combine(folder, reference.Name + ".dll")))
          host.Assemblies.Add(Assembly.Load(reference));
      }
      return host;
    }
  }
}

namespace JetBrains.Application.Hosting
{
  /// <summary>
  /// What the host is made of, gathered by the calls chained on New.
  /// </summary>
  public sealed class JetHost
  {
    internal readonly List<Assembly> Assemblies = new List<Assembly>();
    internal readonly List<CustomComponentHostMixin> Mixins = new List<CustomComponentHostMixin>();
    internal Type EnvironmentZone;

    private JetHost()
    {
    }

    public static JetHost New => new JetHost();

    public JetHost OnConsoleEngine()
    {
      return this;
    }

    public JetHost Hosted(HostInfo hostInfo)
    {
      return this;
    }

    public JetHost InEnvironmentZone<TZone>()
    {
      EnvironmentZone = typeof(TZone);
      return this;
    }

    public JetHost CustomAdd(CustomComponentHostMixin mixin)
    {
      Mixins.Add(mixin);
      return this;
    }
  }

  public static class JetHostItems
  {
    /// <summary>
    /// Takes the parts whose zones are active and runs their entry points. The verdict has errors
    /// when an entry point threw or an error was logged.
    /// </summary>
    public static ProductCanBeStartedVerdict CreateAndRun(JetHost host)
    {
      var types = host.Assemblies.SelectMany(assembly => assembly.GetExportedTypes()).ToList();

      var activeZones = new HashSet<Type> { host.EnvironmentZone };
      foreach (var activator in types.Where(type => type.IsDefined(typeof(ZoneActivatorAttribute))))
        activeZones.UnionWith(ZonesOf(activator, typeof(IActivate<>)));

      var markers = types.Where(type => type.IsDefined(typeof(ZoneMarkerAttribute))).ToList();
      var parts = types.Where(type => markers
          .Where(marker => IsInNamespace(type, marker.Namespace))
          .All(marker => ZonesOf(marker, typeof(IRequire<>)).All(activeZones.Contains)))
        .ToList();

      var logger = new HostLogger();
      Lifetime.Using(lifetime =>
      {
        var components = new ComponentContainer(parts, host.Mixins.Select(mixin => mixin.Create()), lifetime, logger);
        var mains = parts.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
          .Where(method => method.IsDefined(typeof(PublicStaticIntMainAttribute)));
        foreach (var main in mains)
        {
          try
          {
            main.Invoke(null, main.GetParameters().Select(parameter => components.Get(parameter.ParameterType)).ToArray());
          }
          catch (Exception exception)
          {
            logger.Error((exception as TargetInvocationException)?.InnerException?.Message ?? exception.Message);
          }
        }
      });
      return new ProductCanBeStartedVerdict(logger.HasErrors);
    }

    private static IEnumerable<Type> ZonesOf(Type type, Type genericInterface)
    {
      return type.GetInterfaces()
        .Where(face => face.IsGenericType && face.GetGenericTypeDefinition() == genericInterface)
        .Select(face => face.GetGenericArguments()[0]);
    }

    private static bool IsInNamespace(Type type, string ns)
    {
      return type.Namespace == ns || (type.Namespace ?? "").StartsWith(ns + ".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Hands out the program's own objects, the lifetime and the logger, and creates each shell
    /// component on first demand, its constructor arguments resolved the same way.
    /// </summary>
    private sealed class ComponentContainer
    {
      private readonly List<Type> myShellComponents;
      private readonly List<object> myInstances;

      public ComponentContainer(IEnumerable<Type> parts, IEnumerable<object> customObjects, Lifetime lifetime, ILogger logger)
      {
        myShellComponents = parts.Where(type => type.IsDefined(typeof(ShellComponentAttribute))).ToList();
        myInstances = new List<object> { lifetime, logger };
        myInstances.AddRange(customObjects);
      }

      public object Get(Type type)
      {
        var instance = myInstances.FirstOrDefault(type.IsInstanceOfType);
        if (instance != null)
          return instance;

        var component = myShellComponents.FirstOrDefault(type.IsAssignableFrom)
                        ?? throw new InvalidOperationException("No component of type " + type.FullName);
        var constructor = component.GetConstructors().OrderByDescending(ctor => ctor.GetParameters().Length).First();
        instance = constructor.Invoke(constructor.GetParameters().Select(parameter => Get(parameter.ParameterType)).ToArray());
        myInstances.Add(instance);
        return instance;
      }
    }

    /// <summary>
    /// Information to standard output, errors to standard error, both also to the log listeners.
    /// </summary>
    private sealed class HostLogger : ILogger
    {
      public bool HasErrors { get; private set; }

      public void Info(string format, params object[] args)
      {
        var message = string.Format(format, args);
        OutputUtil.WriteLineOutput(message);
        LogManager.Instance.Log(LoggingLevel.INFO, message);
      }

      public void Error(string message)
      {
        HasErrors = true;
        OutputUtil.WriteLineError(message);
        LogManager.Instance.Log(LoggingLevel.ERROR, message);
      }

      public void CatchAsOuterDataError(Action action)
      {
        try
        {
          action();
        }
        catch (Exception exception)
        {
          Error(exception.Message);
        }
      }
    }
  }
}
