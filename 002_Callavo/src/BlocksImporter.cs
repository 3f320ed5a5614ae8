/*
 * Stamps title-block and revision-block drawing content into a Rhino document from a template .3dm
 * file stored in the templates folder. If the file is missing there, a copy is first written out
 * from an embedded resource. The importer reads the template once, collects the text placeholders
 * of the form %NAME% on its two block layers, and converts the unit scale between template and
 * document. ReadBlockObjects copies one block's objects into the document through DocAdapter,
 * filling placeholders from the data's dictionaries, moving by Origin and scaling, and records the
 * new ids. AttributeAdapter and ObjectAdapter wrap attributes and geometry, which may or may not
 * be backed by Rhino objects.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Object = Rhino.FileIO.File3dmObject;

namespace Callavo
{
    /// <summary>
    /// Set Origin and the target layer indexes before calling ReadBlockObjects, because each call
    /// reads them at that moment.
    /// </summary>
    public class BlocksImporter
    {
        #region Privates
        #region private fields
        /// <summary>
        /// Document adapter that receives the new objects and supplies their default attributes.
        /// </summary>
        private DocAdapter m_doc;
        /// <summary>
        /// Template model read once in the constructor and reused by every ReadBlockObjects call;
        /// it is only read, never changed.
        /// </summary>
        private File3dm m_sourceFile;
        
        // parameters
        private Vector2d m_origin = Vector2d.Zero;
        /// <summary>
        /// Pre-scaling offset, kept equal to Origin divided by m_scale so that the later scaling
        /// brings it back to Origin in document units.
        /// </summary>
        private Vector3d m_translation = Vector3d.Zero;
        /// <summary>
        /// Factor from template model units to document model units, applied about the world
        /// origin.
        /// </summary>
        private double m_scale = 1;
        /// <summary>
        /// A value of -1 keeps the layer from the document's default attributes; any other value
        /// overrides it for the title block.
        /// </summary>
        private int m_titleLayerIndex = -1;
        private int m_revisionLayerIndex = -1;
        
        // results
        List<Guid> m_titleObjects = new List<Guid>();
        /// <summary>
        /// Ids of created objects; ReadBlockObjects appends and never clears them, so repeated
        /// calls add to the lists.
        /// </summary>
        List<Guid> m_revisionObjects = new List<Guid>();

        /// <summary>
        /// Template layer indexes that hold the title block (0) and the revision block (1).
        /// </summary>
        private const int OriginalTitleLayerIndex = 0;
        private const int OriginalRevLayerIndex = 1;
        #endregion
        #endregion
        
        #region Publics
        #region parameters
        /// <summary>
        /// For example, with m_scale 0.001 and Origin (2,3), the translation is (2000,3000); a
        /// template point (100,0) moves to (2100,3000) and then scales to (2.1,3).
        /// </summary>
        public Vector2d Origin {
            get => m_origin;
            set {
                m_origin = value;
                m_translation = new Vector3d(m_origin.X / m_scale, m_origin.Y / m_scale, 0);
            }
        }

        public int TitleLayerIndex {
            get => m_titleLayerIndex;
            set => m_titleLayerIndex = value;
        }
        public int RevisionLayerIndex {
            get => m_revisionLayerIndex;
            set => m_revisionLayerIndex = value;
        }
        #endregion
        
        #region results
        public List<Guid> TitleObjects => m_titleObjects;
        public List<Guid> RevisionObjects => m_revisionObjects;
        /// <summary>
        /// Placeholder names without their % marks, found on the template's title and revision
        /// layers, so callers can tell which keys the dictionaries should supply.
        /// </summary>
        public HashSet<string> FoundTitlePlaceholders { get; set; }=new HashSet<string>();
        public HashSet<string> FoundRevisionPlaceholders { get; set; } = new HashSet<string>();
        #endregion


        /// <summary>
        /// The template file must exist before it is read, and the scale must be known before the
        /// translation is computed from Origin.
        /// </summary>
        public BlocksImporter(DocAdapter doc)
        {
            LoadDefaultBlocksFile3dm();
        
            string filepath = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingBlocksTemplates.3dm");
            m_sourceFile = File3dm.Read(filepath);
            
            InitializePlaceholdersDict();
            
            m_doc = doc;
            // Template units are converted to document units.
            m_scale = RhinoMath.UnitScale(m_sourceFile.Settings.ModelUnitSystem, m_doc.ModelUnitSystem);
            // Origin is still zero at this point, so the translation starts as zero.
            m_translation = new Vector3d(m_origin.X / m_scale, m_origin.Y / m_scale, 0);
        }

        /// <summary>
        /// Scans every template object and records text entities whose plain text is a %NAME%
        /// placeholder, sorted into sets by block layer.
        /// </summary>
        private void InitializePlaceholdersDict()
        {
            var objects = m_sourceFile.Objects;
            foreach(var obj in objects)
            {
                if(obj.Geometry is Rhino.Geometry.TextEntity text)
                {
                    string txt = text.PlainText;
                    // More than two characters are needed, so "%%" is not a placeholder, while
                    // "%A%" gives the name "A".
                    if(txt.Length>2 && txt[0]=='%' && txt[txt.Length - 1] == '%') {
                        string name = txt.Substring(1, txt.Length-2);

                        // Placeholders on any other layer are ignored.
                        if (obj.Attributes.LayerIndex == OriginalTitleLayerIndex) {
                            FoundTitlePlaceholders.Add(name);
                        }
                        else if (obj.Attributes.LayerIndex == OriginalRevLayerIndex) {
                            FoundRevisionPlaceholders.Add(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ensures the template file exists in the templates folder, creating the folder if needed.
        /// </summary>
        public static void LoadDefaultBlocksFile3dm()
        {
            if(!Directory.Exists(ToolingDrawer.TemplatesFolder)) {
                Directory.CreateDirectory(ToolingDrawer.TemplatesFolder);
            }

            string dstFilepath = Path.Combine(ToolingDrawer.TemplatesFolder, "ToolingBlocksTemplates.3dm");
            // An existing file is kept as is, so a copy edited on disk is not overwritten by the
            // embedded one.
            if (File.Exists(dstFilepath)) return;

            var assembly = FileUtils.GetAssemblyByName("GaltaLio.Rhino7");
            string resourceName = "GaltaLio.Rhino7.Resources.ToolingBlocksTemplates.3dm";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // If the resource is not found, no file is written.
                if (stream == null) {
                    return;
                }
            
                using (var destStream = File.Create(dstFilepath))
                {
                    stream.CopyTo(destStream);
                }
            }
        }

        /// <summary>
        /// Copies one block's template objects into the document with shared default attributes,
        /// optionally moved to the target layer, and records their ids in the matching result list.
        /// </summary>
        public void ReadBlockObjects(bool isTitleBlock, ToolingDrawerData data)
        {
            int layerIndex = isTitleBlock ?
                OriginalTitleLayerIndex : OriginalRevLayerIndex;

            // attributes
            var defaultAttributes = m_doc.CreateDefaultAttributes();
            int targetLayerIndex = isTitleBlock ? m_titleLayerIndex : m_revisionLayerIndex;
            if (targetLayerIndex!=-1) {
                defaultAttributes.LayerIndex = targetLayerIndex;
            }

            // objects
            File3dmObjectTable objects = m_sourceFile.Objects;
            foreach(Object obj in objects)
            {
                // Only objects on the block's template layer count; block definition members and
                // block instances are skipped.
                if(obj.Attributes.LayerIndex==layerIndex &&
                    obj.Attributes.Mode!=ObjectMode.InstanceDefinitionObject &&
                    obj.Geometry.ObjectType!=Rhino.DocObjects.ObjectType.InstanceReference
                    )
                {
                    Guid id = Guid.Empty;
                    if(obj.Geometry is Rhino.Geometry.TextEntity text)
                    {
                        string txt = text.PlainText;
                        // Placeholder text is replaced from the title or revision dictionary; text
                        // that is not a placeholder passes through unchanged.
                        SetStringLabel(ref txt, isTitleBlock?data.TitleBlockDictionary:data.RevisionBlockDictionary);
                        var plane = text.Plane;
                        // Translating before scaling lets the pre-divided offset land exactly at
                        // Origin.
                        plane.Transform(Transform.Translation(m_translation));
                        plane.Transform(Transform.Scale(Point3d.Origin, m_scale));
                        // The text is rebuilt rather than copied, so its height is scaled
                        // separately while the font family, bold, italic and justification are
                        // carried over.
                        id=m_doc.AddText(txt, plane, 
                            text.TextHeight * m_scale, 
                            text.Font.FamilyName, 
                            text.Font.Bold, text.Font.Italic, 
                            text.Justification, defaultAttributes);
                    }
                    else
                    {
                        // The geometry is transformed on a duplicate so the template model stays
                        // untouched for later calls.
                        var geometry = obj.Geometry.Duplicate();
                        geometry.Transform(Transform.Translation(m_translation));
                        geometry.Transform(Transform.Scale(Point3d.Origin, m_scale));
                        id=m_doc.AddObject(geometry, defaultAttributes);
                    }

                    // The id is recorded as returned by the add call.
                    if (isTitleBlock) {
                        m_titleObjects.Add(id);
                    }
                    else {
                        m_revisionObjects.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a %KEY% label with its dictionary value. For example, "%PART%" becomes
        /// data["PART"], or an empty string if the key is absent.
        /// </summary>
        static void SetStringLabel(ref string text, Dictionary<string,string> templateTxt)
        {
            if(text.Length>2 && text[0]=='%' && text[text.Length-1]=='%') {
                string key = text.Substring(1, text.Length - 2);
                string val;
                if(templateTxt.TryGetValue(key, out val)) {
                    text = val;
                }
                else {
                    // Unknown placeholders are blanked so raw %KEY% markers do not appear in the
                    // drawing.
                    text = "";
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Exposes layer, color and linetype settings either on a wrapped ObjectAttributes or, when
    /// none is wrapped, on local fields.
    /// </summary>
    public class AttributeAdapter
    {
        private ObjectAttributes m_attributes;

        // alternatives
        private ObjectColorSource m_colorSource;
        /// <summary>
        /// The local fields default to layer -1, black and linetype -1 when no attributes are
        /// wrapped.
        /// </summary>
        private int m_layerIndex = -1;
        private Color m_color = Color.Black;
        private ObjectLinetypeSource m_lineTypeSource;
        private int m_lineTypeIndex = -1;

        #region Operations
        public AttributeAdapter() {}

        /// <summary>
        /// Construct an AttributeAdapter from ObjectAttributes
        /// </summary>
        public AttributeAdapter(ObjectAttributes attributes)
        {
            m_attributes = attributes;
        }

        #region Public Interfaces
        public ObjectAttributes RhinoAttributes => m_attributes;

        /// <summary>
        /// The copy carries the local fields and a duplicate of any wrapped attributes, so changing
        /// it leaves the original unaffected.
        /// </summary>
        public AttributeAdapter Duplicate()
        {
            AttributeAdapter copy = new AttributeAdapter();
            copy.m_layerIndex = m_layerIndex;
            copy.m_colorSource = m_colorSource;
            copy.m_color = m_color;
            copy.m_lineTypeSource = m_lineTypeSource;
            copy.m_lineTypeIndex = m_lineTypeIndex;

            if(m_attributes!=null)
            {
                copy.m_attributes = m_attributes.Duplicate();
            }

            return copy;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Only the layer setter writes both the local field and the wrapped attributes, so the
        /// local value stays current even when attributes are present.
        /// </summary>
        public int LayerIndex
        {
            get => m_attributes!=null ? m_attributes.LayerIndex:m_layerIndex;
            set
            {
                m_layerIndex = value;
                if(m_attributes!=null) {
                    m_attributes.LayerIndex = value;
                }
            }
        }

        /// <summary>
        /// The setters here and below write only to the active store, either the wrapped attributes
        /// or the local field, never both.
        /// </summary>
        public ObjectColorSource ColorSource {
            get => m_attributes!=null ? m_attributes.ColorSource:m_colorSource; 
            set { 
                if(m_attributes!=null) m_attributes.ColorSource = value; 
                else m_colorSource = value; 
            }
        }

        public Color ObjectColor 
        {
            get => m_attributes != null ? m_attributes.ObjectColor : m_color;
            set { 
                if(m_attributes!=null) m_attributes.ObjectColor = value; 
                else m_color = value; 
            }
        }

        public ObjectLinetypeSource LinetypeSource {
            get => m_attributes!=null ? m_attributes.LinetypeSource : m_lineTypeSource; 
            set { 
                if(m_attributes!=null) m_attributes.LinetypeSource = value; 
                else m_lineTypeSource = value; 
            }
        }

        public int LinetypeIndex {
            get => m_attributes!=null ? m_attributes.LinetypeIndex : m_lineTypeIndex; 
            set { 
                if(m_attributes!=null) m_attributes.LinetypeIndex = value; 
                else m_lineTypeIndex = value; 
            }
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Groups geometry, attribute adapter and object id; the id stays Guid.Empty unless the
    /// three-argument constructor is used.
    /// </summary>
    public class ObjectAdapter
    {
        #region Publics
        public GeometryBase Geometry { 
            get => m_geometry;
            set {
                // The comparison is by reference.
                if(m_geometry!=value) 
                {
                    m_geometry = value;
                }
            }
        }
        public AttributeAdapter Attributes { get => m_attributes; }
        public Guid Id { get => m_guid; }
        #endregion
        #region Privates
        #region private fields
        private GeometryBase m_geometry;
        private AttributeAdapter m_attributes;
        
        private Guid m_guid=Guid.Empty;
        #endregion
        #endregion

        #region Operations

        public ObjectAdapter() { }

        public ObjectAdapter(GeometryBase g, AttributeAdapter a, Guid id)
        {
            m_geometry = g;
            m_attributes = a;
            m_guid = id;
        }
        #endregion
    }
}
