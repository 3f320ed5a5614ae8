using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Callavo
{
  /// <summary>
  /// Basic class which gathers requirements to create a series of new laces
  /// </summary>
  public class LaceCreationData
  {
    /// <summary>
    /// The numeric values are explicit from Round = 0, so reordering the members changes stored or
    /// compared integer values.
    /// </summary>
    public enum ETypeProfile
    {
      Round = 0,
      Flat,
      Square,
      Stitched,
      FlatZero,
      User
    }

    public ETypeProfile TypeProfile;

    public double Thickness = 1;
    public double Width = 2;

    public int ExtremitiesIndex;

    public bool PiecesInContraints = true;
    public bool JointPieces;
    public bool ConvertToSubD;

    public Polyline UserProfile;

    // Supports by id and geometry.
    public System.Collections.Generic.Dictionary<Guid, GeometryBase> Supports =
      new System.Collections.Generic.Dictionary<Guid, GeometryBase>();

    /// <summary>
    /// Double value, corresponding to the apparent thickness of laces depending
    /// on the profile inserted.
    /// </summary>
    public double ThicknessLaces
    {
      get
      {
        switch (TypeProfile)
        {
          case ETypeProfile.Round: return Width;
          case ETypeProfile.Square: return Width;
          case ETypeProfile.Flat: return Thickness;
          case ETypeProfile.Stitched: return 2.0 / 3.0 * Width; //2*Width/3
          case ETypeProfile.FlatZero: return 0;
          case ETypeProfile.User:
            if (UserProfile != null)
              return new PolylineCurve(UserProfile).GetBoundingBox(true).Diagonal.Y;
            else
              return 0;
          default: return Thickness;
        }
      }
    }
  }
}
