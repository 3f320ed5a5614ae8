using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Callavo
{
  public class BindingsManager
  {
    /// <summary>
    /// There is one manager per open document, keyed by its runtime serial number.
    /// </summary>
    static Dictionary<uint, BindingsManager> s_instances = new Dictionary<uint, BindingsManager>();

    private const string PatternDictKey = "bindmanager.patterndict";

    Dictionary<string, BindingsPattern> m_patterns = new Dictionary<string, BindingsPattern>();

    public Dictionary<string, BindingsPattern> Patterns
    {
      get
      {
        // First access fills in the default library, so Patterns is never seen empty.
        if (m_patterns.Count == 0)
          m_patterns = BindingsDefaultPatterns.CreateDefaultPatterns();
        return m_patterns;
      }
    }

    private BindingsManager()
    { }

    public static BindingsManager Acquire(Rhino.RhinoDoc doc)
    {
      BindingsManager obj;
      if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out obj))
      {
        return obj;
      }
      obj = new BindingsManager();
      s_instances[doc.RuntimeSerialNumber] = obj;
      return obj;
    }

    /// <summary>
    /// Builds the two binding strips between the borders; with joinToMesh they are added into the
    /// input meshes themselves. Succeeds only when both strips were made.
    /// </summary>
    public static bool Create(double tol, double angleTolRad, BindingsPattern pattern, Mesh[] meshes, Curve[] borders,
      double depth, bool joinToMesh, out Mesh[] outMeshes, out Curve[] stitchCurves)
    {
      var builder = new BindingsMeshBuilder(tol, angleTolRad, pattern, meshes, borders) { Depth = depth, JoinToMesh = joinToMesh };
      bool done = builder.Create();
      outMeshes = builder.BindingsMeshes;
      stitchCurves = builder.StitchingCurve;
      return done && Array.TrueForAll(outMeshes, m => m != null);
    }

    internal void Read(ArchivableDictionary dict, bool clean = false)
    {
      if (clean)
        m_patterns.Clear();

      foreach (var item in dict.GetDictionary(PatternDictKey))
      {
        var pattern = new BindingsPattern();
        pattern.Read((ArchivableDictionary)item.Value);
        // Merged by name: an existing name is overwritten. After a clean, the getter refills the
        // defaults before the first add, as in StitchingManager.
        Patterns[pattern.Name] = pattern;
      }
    }

    internal void Write(ArchivableDictionary dict)
    {
      ArchivableDictionary patternDict = new ArchivableDictionary();
      foreach (var item in Patterns)
      {
        ArchivableDictionary subDict = new ArchivableDictionary();
        item.Value.Write(subDict);
        patternDict.Set(item.Key, subDict);
      }
      dict.Set(PatternDictKey, patternDict);
    }

    internal void ReadFromJson(JSONNode root, bool clean = false)
    {
      if (clean)
        m_patterns.Clear();

      foreach (var item in root[PatternDictKey])
      {
        var pattern = new BindingsPattern();
        pattern.ReadFromJson(item.Value);
        Patterns[pattern.Name] = pattern;
      }
    }

    internal JSONObject WriteToJson()
    {
      var patternDict = new JSONObject();
      foreach (var item in Patterns)
        patternDict[item.Key] = item.Value.WriteToJson();
      var root = new JSONObject();
      root[PatternDictKey] = patternDict;
      return root;
    }
  }
}
