/*
 * Keeps one pattern dictionary per Rhino document, found by the document's runtime serial number.
 * It serialises that dictionary to and from an ArchivableDictionary, with one sub-dictionary per
 * pattern under a fixed key. The Patterns property seeds the built-in defaults whenever the
 * dictionary is empty.
 */
using Rhino.Collections;
using System;
using System.Collections.Generic;

namespace Callavo
{
  public class StitchingManager
  {
    /// <summary>
    /// Entries are added by Acquire and never removed in this class.
    /// </summary>
    static Dictionary<uint, StitchingManager> s_instances = new Dictionary<uint, StitchingManager>();

    private const string PatternDictKey = "stitchmanager.patterndict";

    Dictionary<string, StitchingPattern> m_patterns = new Dictionary<string, StitchingPattern>();

    public Dictionary<string, StitchingPattern> Patterns
    {
      get
      {
        if (m_patterns.Count == 0)
          m_patterns = StitchingDefaultPatterns.CreateDefaultPatterns();
        return m_patterns;
      }
    }

    private StitchingManager()
    { }

    /// <summary>
    /// Scans m_patterns directly, not Patterns, so this call never seeds the defaults. E.g.
    /// "ZigZag_0_5" finds "ZigZag 0.5". Returns the first match or null.
    /// </summary>
    public StitchingPattern GetPatternFromSanitizedName(String sanitizedName)
    {
      foreach (var item in m_patterns)
      {
        if (SanitizePatternName(item.Key) == sanitizedName)
          return item.Value;
      }
      return null;
    }


    /// <summary>
    /// Different names can map to the same result; e.g. "a b" and "a.b" both give "a_b".
    /// </summary>
    public static string SanitizePatternName(string inputname)
    {
      return inputname.Replace(' ', '_').Replace(',', '_').Replace('.', '_').Replace('-','_');
    }
    public static StitchingManager Acquire(Rhino.RhinoDoc doc)
    {
      StitchingManager obj;
      if (s_instances.TryGetValue(doc.RuntimeSerialNumber, out obj))
      {
        return obj;
      }
      obj = new StitchingManager();
      s_instances[doc.RuntimeSerialNumber] = obj;
      return obj;
    }

    /// <summary>
    /// Entries are inserted through Patterns, so after a clean the first insert seeds the defaults
    /// again and loaded patterns are added beside them. With an empty pattern dictionary m_patterns
    /// stays empty until Patterns is next read.
    /// </summary>
    public void Read(ArchivableDictionary dict, bool clean = false)
    {
      if (clean)
        m_patterns.Clear();

      var patternDict = dict.GetDictionary(PatternDictKey);
      foreach (var item in patternDict)
      {
        // Each value must be a sub-dictionary as produced by Write; the cast throws otherwise.
        ArchivableDictionary subDict = (ArchivableDictionary)item.Value;
        var pattern = new StitchingPattern();
        pattern.Read(subDict);
        Patterns[pattern.Name] = pattern;
      }
    }

    public void Write(ArchivableDictionary dict)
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

  }
}
