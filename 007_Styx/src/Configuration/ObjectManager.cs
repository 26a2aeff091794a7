/*
 * Keeps a process-wide registry of named objects, each held in an ObjectContainer, that callers
 * fill either from configuration XML or directly with existing instances. LoadConfig registers
 * every declared object first and only then creates the non-lazy ones, so objects can refer to
 * each other by name regardless of order. Lookups take the registry lock only to find the
 * container and read the value outside it. When the AppDomain unloads, the registry is emptied and
 * every container is disposed.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Styx.Configuration
{
  public static class ObjectManager
  {
    private enum InstanceType
    {
      CreatedByManager,
      RegisteredByUser
    }

    /// <summary>
    /// Guarded by locking on the dictionary itself; keys are object names, so names must be unique.
    /// </summary>
    private static Dictionary<string, ObjectContainer> _objects;

    static ObjectManager()
    {
      _objects = new Dictionary<string, ObjectContainer>();
      // Hooking DomainUnload here ties container disposal to the lifetime of the AppDomain.
      AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
    }

    /// <summary>
    /// Copies and clears under the lock but disposes outside it, so Dispose code never runs while
    /// holding the registry lock.
    /// </summary>
    static void CurrentDomain_DomainUnload(object sender, EventArgs e)
    {
      List<ObjectContainer> containers = new List<ObjectContainer>();

      lock (_objects)
      {
        containers.AddRange(_objects.Values);
        _objects.Clear();
      }

      foreach (ObjectContainer container in containers)
      {
        container.Dispose();
      }
    }

    internal static void LoadConfig(System.Xml.XmlNode config)
    {
      List<ObjectContainer> tmp = new List<ObjectContainer>();
      XmlNodeList nodes = config.SelectNodes("object");

      foreach (XmlNode node in nodes)
      {
        ObjectContainer objectItem;

        lock (_objects)
        {
          // A duplicate name makes Add throw ArgumentException; objects registered from earlier
          // nodes stay in the registry.
          objectItem = new ObjectContainer(node, false);
          _objects.Add(objectItem.Name, objectItem);
        }

        tmp.Add(objectItem);
      }

      // Runs only after all nodes are registered, so creating one object can look up any other by
      // name even if that object is declared later.
      foreach (ObjectContainer container in tmp)
      {
        if (!container.IsLazy)
        {
          // Reading Value is done only for its side effect of creating the object now rather than
          // on first lookup.
          object obj = container.Value;
        }
      }
    }

    public static object GetObject(string name)
    {
      ObjectContainer container = null;

      lock (_objects)
      {
        // An unknown name throws KeyNotFoundException from the indexer.
        container = _objects[name];
      }

      // Value is read outside the registry lock, so creation that itself calls GetObject does not
      // block other threads' lookups.
      return container.Value;
    }

    public static Dictionary<string, Type> Objects
    {
      get
      {
        Dictionary<string, Type> toReturn;
        List<KeyValuePair<string, ObjectContainer>> items;

        lock (_objects)
        {
          toReturn = new Dictionary<string, Type>();
          items = new List<KeyValuePair<string, ObjectContainer>>(_objects);
        }

        // Types are read outside the registry lock: a container creating its object holds its
        // own lock and may look up other objects by name.
        foreach (KeyValuePair<string, ObjectContainer> item in items)
        {
          toReturn.Add(item.Key, item.Value.ValueType);
        }

        return toReturn;
      }
    }

    public static void RegisterObject(string name, object obj, bool needDispose = false)
    {
      lock (_objects)
      {
        // The false argument stands for needDispose by default, so instances registered this way
        // are not disposed at unload unless asked.
        _objects.Add(name, new ObjectContainer(obj, name, needDispose));
      }
    }
  }
}
