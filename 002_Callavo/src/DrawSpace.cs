/*
 * Splits a 2D rectangle into a tree of sub-rectangles and finds a free cell large enough for a
 * given width and height. Each DrawSpace has an outer Space, a Border inset, and children created
 * by Split. FindSpace searches depth-first for the first void node whose inset area strictly
 * exceeds the size. DrawSpaceManager owns the root, built from a rectangle shrunk by a border, and
 * draws the whole tree in red, marking void cells with extra lines.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Callavo
{
  public class DrawSpace
  {
    public enum ESplit
    {
      Horizontal,
      Vertical,
    };

    DrawSpace m_parent;
    Rect2d m_space = Rect2d.Unset;
    Rect2d m_border = Rect2d.Empty;
    /// <summary>
    /// Every new node starts void, including a parent after it is split, so FindSpace can still
    /// return the parent unless IsVoid is cleared.
    /// </summary>
    bool m_isVoid = true;
    string m_tag="";
    List<DrawSpace> m_children = new List<DrawSpace>();

    public DrawSpace() { }
    public DrawSpace(Rect2d rootSpace)
    {
      m_space = rootSpace;
    }

    public Rect2d Space => m_space;
    public Rect2d Border => m_border;
    public Rect2d AvailableSpace
    {
      get
      {
        if (m_space == Rect2d.Unset)
          return Rect2d.Unset;
        // The border's four fields are thicknesses subtracted from each side: a 0–100 space with a
        // uniform border of 5 leaves 5–95.
        return new Rect2d(m_space.Left + m_border.Left, m_space.Right - m_border.Right, m_space.Bottom + m_border.Bottom, m_space.Top - m_border.Top);
      }
    }

    public bool IsVoid { get => m_isVoid; set => m_isVoid = value; }
    public string Tag { get => m_tag; set => m_tag = value; }
    public DrawSpace Parent => m_parent;
    public List<DrawSpace> Children => m_children;

    /// <summary>
    /// Negative values are rejected and leave the border unchanged.
    /// </summary>
    public bool SetUniformBorder(double b)
    {
      if (b >= 0)
      {
        m_border = new Rect2d(b, b, b, b);
        return true;
      }
      return false;
    }
    
    public void SetBorder(double l, double r, double b, double t)
    {
      // Negative thicknesses are clamped to 0 rather than rejected.
      m_border=new Rect2d(Math.Max(l, 0), Math.Max(r, 0), Math.Max(b, 0), Math.Max(t, 0));
    }


    /// <summary>
    /// Horizontal splits cut at a y value and vertical splits at an x value. Positions on the edge
    /// are accepted and give a zero-size child. A node that already has children is not split, and
    /// 0 is returned.
    /// </summary>
    public int Split(double pos, ESplit splitType)
    {
      if(splitType==ESplit.Horizontal)
      {
        if (pos < m_space.Bottom || pos > m_space.Top)
          return 0;
        if (m_children.Count == 0)
        {
          var belowSpace = new DrawSpace(new Rect2d(m_space.Left, m_space.Right, m_space.Bottom, pos)) { m_parent = this };
          var aboveSpace = new DrawSpace(new Rect2d(m_space.Left, m_space.Right, pos, m_space.Top)) { m_parent = this };
          m_children.Add(belowSpace);
          m_children.Add(aboveSpace);
          return 2;
        }        
      }
      else if (splitType==ESplit.Vertical)
      {
        if (pos < m_space.Left || pos > m_space.Right)
          return 0;
        if (m_children.Count == 0)
        {
          var leftSpace = new DrawSpace(new Rect2d(m_space.Left, pos, m_space.Bottom, m_space.Top)) { m_parent = this };
          var rightSpace = new DrawSpace(new Rect2d(pos, m_space.Right, m_space.Bottom, m_space.Top)) { m_parent = this };
          m_children.Add(leftSpace);
          m_children.Add(rightSpace);
          return 2;
        }
      }
      return 0;
    }

    public int Split(List<double> positions, ESplit splitType)
    {
      if (positions.Count == 0)
        return 0;
      // The caller's list is sorted in place.
      positions.Sort();
      List<double> all = new List<double>();
      if (splitType == ESplit.Horizontal)
      {
        foreach (var pos in positions)
        {
          // Only positions strictly inside are kept. Bottom 0, top 10 and positions [7, 3, 12]
          // give bounds [0, 3, 7, 10] and three children; repeated positions give zero-height
          // children.
          if (pos>m_space.Bottom && pos<m_space.Top)
          {
            all.Add(pos);
          }
        }
        if (all.Count == 0)
          return 0;
        all.Insert(0, m_space.Bottom);
        all.Add(m_space.Top);
        for(int i=0;i<all.Count-1;i++)
        {
          DrawSpace newSpace=new DrawSpace( new Rect2d(m_space.Left, m_space.Right, all[i], all[i+1]) ) { m_parent = this };
          m_children.Add(newSpace);
        }
        // Children are appended even if some already exist, and the total child count is returned,
        // not the number added.
        return m_children.Count;
      }
      else if (splitType == ESplit.Vertical)
      {
        foreach (var pos in positions)
        {
          if (pos > m_space.Left && pos < m_space.Right)
          {
            all.Add(pos);
          }
        }
        if (all.Count == 0)
          return 0;
        all.Insert(0, m_space.Left);
        all.Add(m_space.Right);
        for (int i = 0; i < all.Count - 1; i++)
        {
          DrawSpace newSpace = new DrawSpace(new Rect2d(all[i], all[i + 1], m_space.Bottom, m_space.Top)) { m_parent = this };
          m_children.Add(newSpace);
        }
        return m_children.Count;
      }

      return 0;
    }

    static DrawSpace FindSpace(DrawSpace ds, double curvesWidth, double curvesHeight)
    {
      if (ds.IsVoid)
      {
        // The comparisons are strict, so a size exactly equal to the available width or height
        // does not fit. Each node is tested before its children.
        if (curvesWidth < ds.AvailableSpace.Width)
        {
          if (curvesHeight < ds.AvailableSpace.Height)
          {
            return ds;
          }
        }
      }

      foreach (var child in ds.m_children)
      {
        var dsChild = FindSpace(child, curvesWidth, curvesHeight);
        if (dsChild != null)
          return dsChild;
      }

      return null;
    }
    internal DrawSpace FindSpace(double curvesWidth, double curvesHeight)
    {
      return FindSpace(this, curvesWidth, curvesHeight);
    }
  }



  public class DrawSpaceManager
  {
    DrawSpace m_root;

    public DrawSpaceManager()
    {
    }
    public DrawSpace Root => m_root;

    public bool SetRoot(Rect2d space, double border)
    {
      if (space == Rect2d.Empty || space == Rect2d.Unset)
        return false;
      // The root is built from the space after Inflate with the negated border on both axes.
      space.Inflate(-border, -border);
      m_root = new DrawSpace(space);
      return true;
    }

    static private void DrawSpaceRect(DrawContext dc, DrawSpace ds)
    {
      if (ds == null) 
        return;

      if (ds.Space != Rect2d.Empty && ds.Space != Rect2d.Unset)
      {
        dc.AddRectangle(ds.Space);
        if (ds.IsVoid)
        {
          dc.AddLine(ds.Space.Points[0], ds.Space.Points[2]);
          dc.AddLine(ds.Space.Points[1], ds.Space.Points[3]);
        }
      }
      foreach(var child in ds.Children)
      {
        DrawSpaceRect(dc, child);
      }
    }

    public void Draw(DrawContext dc)
    {
      // The color and color source are restored after drawing, so the context keeps the caller's
      // settings.
      var oldColor= dc.Color;
      var oldSource=dc.Attributes.ColorSource;
      dc.SetColor(Color.Red, ObjectColorSource.ColorFromObject);
      DrawSpaceRect(dc, m_root);
      dc.SetColor(oldColor, oldSource);
    }
  }
}
