using System;
using System.Linq;

namespace Callavo
{
    public static class LayerTableExtensions
    {
        /// <summary>
        /// Adds 1 or more layers to a layer table from a string containing "::" delimiters to
        /// separate individual layer names. If the layer already exists, it is not added again.
        /// </summary>
        /// <param name="layerTable">Instance of layer table.</param>
        /// <param name="layerPath">The layer path to create.</param>
        /// <returns>-1 on error, otherwise index of new layer or existing layer in the layer table.</returns>
        public static int AddPath(this Rhino.DocObjects.Tables.LayerTable layerTable, string layerPath)
        {
            // Black is the color used when no color is passed.
            return AddPath(layerTable, layerPath, System.Drawing.Color.Black);
        }

        /// <summary>
        /// Adds one or more layers to a layer table, using a layer path, such as "Layer 1::Layer A::Sub Layer Alpha".
        /// Any parent layers that are missing will also be created. The last layer in the path will be assigned the
        /// passed in color. The intermediate layers will be assigned the default color, black. Their settings can
        /// always be edited later by the user, if desired.
        /// </summary>
        /// <param name="layerTable">Instance of layer table.</param>
        /// <param name="layerPath">The layer path to create.</param>
        /// <param name="layerColor">The layer color to give the final sublayer, and if creating new layers, to assign it.</param>
        /// <returns>-1 on error, otherwise index of new layer or existing layer in the layer table.</returns>
        public static int AddPath(this Rhino.DocObjects.Tables.LayerTable layerTable,
          string layerPath, System.Drawing.Color layerColor)
        {
            if (null == layerTable)
                throw new ArgumentNullException(nameof(layerTable));

            if (string.IsNullOrWhiteSpace(layerPath))
                return Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex;

            var separator = Rhino.DocObjects.Layer.PathSeparator;
            // StringSplitOptions.None keeps empty segments, so a path such as "A::::B" is rejected
            // by the loop below instead of being shortened to "A::B".
            var full_path = layerPath.Split(new string[] { separator }, StringSplitOptions.None);

            var parent_layer_id = Guid.Empty;
            var layer_index = Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex;
            var current_path = string.Empty;
            foreach (var sub_path in full_path)
            {
                // Any blank or invalid segment stops the whole call. Layers already created for
                // earlier segments stay in the table.
                if (string.IsNullOrWhiteSpace(sub_path) || !Rhino.DocObjects.Layer.IsValidName(sub_path))
                    return Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex;

                // Each segment is looked up by the full path up to that point. This way, a name
                // used under a different parent is never treated as a match.
                current_path = current_path.Length == 0 ? sub_path : current_path + separator + sub_path;
                layer_index = layerTable.FindByFullPath(current_path, Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex);
                if (layer_index == Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex)
                {
                    // Every layer created here gets layerColor, whether it is the last segment or
                    // a parent. Layers that already exist keep their own color.
                    var layer = new Rhino.DocObjects.Layer()
                    {
                        Name = sub_path,
                        Color = layerColor,
                        ParentLayerId = parent_layer_id
                    };

                    layer_index = layerTable.Add(layer);
                    if (layer_index == Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex)
                        return Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex;
                }

                // The layer is read back to get its Id, which becomes the parent id for the next
                // segment.
                var parent_layer = layerTable[layer_index];
                if (parent_layer == null || parent_layer.IsDeleted)
                    return Rhino.DocObjects.Tables.LayerTable.InvalidLayerIndex;

                parent_layer_id = parent_layer.Id;
            }

            // This is the index of the last segment, whether it was found or created.
            return layer_index;
        }
    }
}
