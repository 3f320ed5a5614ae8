using Rhino.Geometry;

namespace Callavo.Tooling
{
    /// <summary>
    /// One drawing view of the tooling sheet: a projection on its view plane, a section by a plane,
    /// or a section along a polyline, with the rectangle it takes on paper once drawn.
    /// </summary>
    public class ToolingView
    {
        public enum EMainView { Unset, Top, Bottom, Lateral, Medial, Front, Back }

        public enum EPosition { Center, Top, Bottom, Auto }

        public enum EType { Projection, Section, PolylineSection }

        private Plane m_sectionPlane = Plane.Unset;
        private Polyline m_polylineSection;

        public ToolingView(string name, Point3d origin, Vector3d xAxis, Vector3d yAxis, EMainView mainView, EPosition position)
        {
            Name = name;
            ViewPlane = new Plane(origin, xAxis, yAxis);
            MainView = mainView;
            Position = position;
        }

        public string Name { get; }
        public EMainView MainView { get; }
        public EPosition Position { get; }
        public Plane ViewPlane { get; }
        public EType Type { get; private set; } = EType.Projection;
        public Rect2d RectOnPaper { get; set; }

        public Plane SectionPlane
        {
            get => m_sectionPlane;
            set
            {
                m_sectionPlane = value;
                Type = EType.Section;
            }
        }

        public Polyline PolylineSection
        {
            get => m_polylineSection;
            set
            {
                m_polylineSection = value;
                Type = EType.PolylineSection;
            }
        }
    }
}
