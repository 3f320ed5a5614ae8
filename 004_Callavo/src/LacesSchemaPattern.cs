/*
 * Pairs a pattern's name, image file name and right-side priority flag with a build function and
 * the option number that function receives. Callers get an eyelet order by passing the eyelet list
 * to GetConstraintsSequence.
 */
using System;
using System.Collections.Generic;

namespace Callavo
{
  using Tuples = List<Tuple<LacesConstraint, LacesConstraint.EPosition>>; 
  public class LacesSchemaPattern
  {
    // Patter build function
    public delegate Tuples BuildFunction(List<LacesConstraint> eyelets, int option);

    /// <summary>
    /// Changing Name through its setter does not rekey a dictionary that already holds this
    /// pattern.
    /// </summary>
    string m_name;
    string m_imagefilename;
    /// <summary>
    /// Passed unchanged to the build function on every call; the criss-cross function uses it to
    /// pick its variant.
    /// </summary>
    int m_option;

    BuildFunction m_schemaFunction;
    bool m_forceRightSidePriority = false;

    #region Public accessors

    /// <summary>
    /// Pattern name
    /// </summary>
    public string Name { get { return m_name; } set { m_name = value; } }

    /// <summary>
    /// Forces pattern to fill holes by right side
    /// </summary> 
    public bool ForceRightSidePriority
    {
      get { return m_forceRightSidePriority; }
      set { m_forceRightSidePriority = value; }
    }

    public string PatternImageFilename { get { return m_imagefilename; } }
    #endregion

    public LacesSchemaPattern(string name, BuildFunction buildFunction, int option,
      string imageFilename, bool fp = false)
    {
      m_name = name;
      m_option = option;
      m_schemaFunction = buildFunction; 
      m_imagefilename = imageFilename;
      m_forceRightSidePriority = fp;
    }
    /// <summary>
    /// Returns null when no build function was supplied; otherwise it returns the function's own
    /// list, built from the given eyelets and the stored option.
    /// </summary>
    public Tuples GetConstraintsSequence(List<LacesConstraint> eyelets)
    {
      if (m_schemaFunction != null)
        return m_schemaFunction(eyelets, m_option);
      return null;
    }
  }
}
