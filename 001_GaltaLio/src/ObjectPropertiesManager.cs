/*
 * Applies property edits from a properties panel to a remembered set of model components. SetInput
 * stores a reference item and the items to edit. Each setter reads that static state and then
 * clears it through ResetInput, so SetInput has to come before every call. Each setter that makes
 * a change wraps it in a named undo record. Values are written by looking up ObjectAttributes or
 * Layer properties by name through reflection. For objects, the matching source property is first
 * switched to take its value from the object itself.
 */
using Callavo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GaltaLio
{
    public class ObjectPropertiesManager
    {
        /// <summary>
        /// Used only to choose the colour a dialog opens with.
        /// </summary>
        private static ModelComponent s_referenceItem = null;
        private static List<ModelComponent> s_items = new List<ModelComponent>();

        /// <summary>
        /// Property names looked up by reflection; a name with no matching property makes the ?.
        /// calls below skip the write without error.
        /// </summary>
        public const string ColorSource = "ColorSource";
        public const string LineTypeSource = "LinetypeSource";
        public const string PlotColorSource = "PlotColorSource";
        public const string PlotWeightSource = "PlotWeightSource";

        /// <summary>
        /// Entries that are not ModelComponent are dropped.
        /// </summary>
        public static void SetInput(ModelComponent referenceItem, IEnumerable<object> items)
        {
            s_referenceItem = referenceItem;
            s_items.Clear();
            foreach (var i in items)
            {
                var item = i as ModelComponent;
                if (item != null)
                    s_items.Add(item);
            }
        }

        private static void ResetInput()
        {
            s_referenceItem = null;
            s_items.Clear();
        }

        /// <summary>
        /// Works on the passed item rather than the stored list. A null item or a blank or
        /// whitespace name changes nothing, but the stored input is cleared either way.
        /// </summary>
        public static void SetName(RhinoDoc doc, ModelComponent item, string name)
        {
            if (item != null && !String.IsNullOrWhiteSpace(name))
            {
                // The undo label carries the name before the change.
                using (new UndoRecordScope(doc, $"UndoSetName-{item.Name}"))
                {
                    item.SetInternalName(name);
                }
            }
            ResetInput();
        }

        public static void SetVisibility(RhinoDoc doc, ModelComponent item, bool visible)
        {
            if (item != null)
            {
                using (new UndoRecordScope(doc, $"UndoSetVisibility-{item.Name}"))
                {
                    item.SetVisibility(doc, visible);
                }
            }
            ResetInput();
        }

        public static void SetLockState(RhinoDoc doc, ModelComponent item, bool locked)
        {
            if (item != null)
            {
                using (new UndoRecordScope(doc, $"UndoSetLockState-{item.Name}"))
                {
                    item.SetLockState(doc, locked);
                }
            }
            ResetInput();
        }

        /// <summary>
        /// Sets only the source property on every non-layer item. The result is the AND of all
        /// CommitChanges calls, so one failed commit among three gives false. It is also false when
        /// no items were stored.
        /// </summary>
        public static bool SetSourceProperty<T>(RhinoDoc doc, string sourcePropName, T sourcePropValue) where T : struct, Enum
        {
            var ret = true;
            if (s_items != null && s_items.Count > 0)
            {
                using (new UndoRecordScope(doc, $"UndoSetSourceProperty-{sourcePropName}"))
                {
                    for (int i = 0; i < s_items.Count; i++)
                    {
                        var item = s_items[i];
                        if (item.IsLayer)
                            continue;

                        var obj = doc.Objects.FindId(item.Id);
                        var sourceProp = obj.Attributes.GetType().GetProperty(sourcePropName);
                        sourceProp?.SetValue(obj.Attributes, sourcePropValue);

                        ret &= obj.CommitChanges();
                    }
                }
            }
            else
            {
                ret = false;
            }
            ResetInput();
            return ret;
        }

        public static bool SetColor(RhinoDoc doc)
        {
            var ret = true;
            if (s_referenceItem != null || (s_items != null && s_items.Count > 0))
            {
                // The dialog starts from the reference item's colour, or the first item's when
                // there is no reference.
                var color = s_referenceItem?.Color
                    ?? s_items[0].Color;
                var sysColor = color.ToSystemDrawing();
                // A cancelled dialog changes nothing and returns false.
                if (Dialogs.ShowColorDialog(ref sysColor))
                {
                    // Layers keep their colour in Color and objects in ObjectColor.
                    Func<ModelComponent, string> propName = c => { return c.IsLayer ? "Color" : "ObjectColor"; };
                    using (new UndoRecordScope(doc, $"UndoSetColor-{propName}"))
                    {
                        // Switching ColorSource to ColorFromObject makes the new colour visible
                        // instead of the layer colour.
                        ret = SetObjectProperty(doc, ColorSource, ObjectColorSource.ColorFromObject, propName, sysColor);
                    }
                }
                else
                {
                    ret = false;
                }
            }
            else
            {
                ret = false;
            }
            ResetInput();
            return ret;
        }

        public static bool SetLineType(RhinoDoc doc)
        {
            var ret = true;

            // The returned value is used as a linetype id; its index is found by matching ids and
            // stays -1 when none matches.
            var objref = Dialogs.ShowLineTypes(I18n.Tr("Select LineType"), "", doc);
            if (objref != null && !String.IsNullOrEmpty(objref.ToString()))
            {
                int idxLt = -1;
                foreach (var lt in doc.Linetypes)
                {
                    if (lt.Id == (Guid)objref)
                    {
                        idxLt = lt.Index;
                        break;
                    }
                }
                using (new UndoRecordScope(doc, $"UndoSetLineType"))
                {
                    // The same LinetypeIndex property name is used for layers and objects.
                    ret = SetObjectProperty<ObjectLinetypeSource, int>(doc, LineTypeSource, ObjectLinetypeSource.LinetypeFromObject, c => { return "LinetypeIndex"; }, idxLt);
                }
            }
            else
            {
                ret = false;
            }
            ResetInput();
            return ret;
        }

        public static bool SetPrintColor(RhinoDoc doc)
        {
            var ret = true;
            // Like SetColor this returns false when there is neither a reference item nor any
            // input item.
            if (s_referenceItem == null && (s_items == null || s_items.Count == 0))
            {
                ResetInput();
                return false;
            }
            var color = s_referenceItem != null ? s_referenceItem.Color : s_items[0].Color;
            var sysColor = color.ToSystemDrawing();
            if (Dialogs.ShowColorDialog(ref sysColor))
            {
                using (new UndoRecordScope(doc, $"UndoSetPrintColor"))
                {
                    // Plot colour follows the same pattern as SetColor, with PlotColorFromObject
                    // switched on for objects.
                    ret = SetObjectProperty<ObjectPlotColorSource, System.Drawing.Color>(doc, PlotColorSource, ObjectPlotColorSource.PlotColorFromObject, c => { return "PlotColor"; }, sysColor);
                }
            }
            else
            {
                ret = false;
            }
            ResetInput();
            return ret;
        }

        public static bool SetPrintWidth(RhinoDoc doc)
        {
            return false;
        }

        /// <summary>
        /// Opens no undo record and does not clear the input, because its callers do both. Layers
        /// get only the value property and no CommitChanges, so only objects affect the result.
        /// Objects get the source property first, then the value, then a commit.
        /// </summary>
        public static bool SetObjectProperty<T1, T2>(RhinoDoc doc, string sourcePropName, T1 sourcePropvalue, Func<ModelComponent, string> PropName, T2 propValue)
            where T1 : struct, Enum
            where T2 : struct
        {
            var ret = true;
            for (int i = 0; i < s_items.Count; i++)
            {
                var item = s_items[i];
                if (item.IsLayer)
                {
                    var layer = doc.Layers.FindId(item.Id);
                    var property = layer.GetType().GetProperty(PropName(item));
                    property?.SetValue(layer, propValue);
                }
                else
                {
                    var obj = doc.Objects.FindId(item.Id);
                    var sourceProp = obj.Attributes.GetType().GetProperty(sourcePropName);
                    sourceProp?.SetValue(obj.Attributes, sourcePropvalue);
                    var property = obj.Attributes.GetType().GetProperty(PropName(item));
                    property?.SetValue(obj.Attributes, propValue);
                    ret &= obj.CommitChanges();
                }
            }
            return ret;
        }

        /// <summary>
        /// Begins an undo record when constructed and ends it in Dispose, so a using block closes
        /// the record even if an exception is thrown inside it.
        /// </summary>
        internal class UndoRecordScope : IDisposable
        {
            public UndoRecordScope(RhinoDoc doc, String identifier)
            {
                m_doc = doc;
                m_undoSerialNumber = doc.BeginUndoRecord(identifier);
            }

            public void Dispose()
            {
                m_doc.EndUndoRecord(m_undoSerialNumber);
            }

            RhinoDoc m_doc;
            uint m_undoSerialNumber;
        }
    }
}
