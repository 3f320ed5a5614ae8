/*
 * Builds an HTML bill-of-materials page in memory as a list of text chunks and writes it to disk
 * only when Finalize runs. The constructor writes bom.css from an assembly resource into the
 * output folder and adds the page head. WriteTitle saves preview.png beside it and opens the
 * materials table, and BeginLayer, WriteObject and EndLayer then add rows, with an indent that
 * grows for each open layer. The calls are meant to come in the order BomReporter.Write makes
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using Rhino.DocObjects;

namespace Callavo
{
    public class HtmlWriter : BomReporter.IWriter
    {
        List<string> m_lines = new List<string>();
        string m_filepath;
        string m_targetFolder;
        /// <summary>
        /// Starts null, which string concatenation treats as empty.
        /// </summary>
        string m_indentLevel;

        public HtmlWriter(string filename, System.Reflection.Assembly cssAssembly, string cssResource)
        {
            m_filepath = filename;
            m_targetFolder = System.IO.Path.GetDirectoryName(filename);

            //add css file
            var cssFullfilename = Path.Combine(m_targetFolder, "bom.css");
            var cssfilename = "./bom.css";
            // The stylesheet sits next to the output file and is linked by relative path, so the
            // page needs it in the same folder.
            FileUtils.WriteResourceToFile(cssAssembly, cssResource, cssFullfilename);

            WriteHeader(cssfilename);                    

        }

        private void WriteHeader(string cssFilename)
        {
            string content = "\n<!DOCTYPE html>\n<html lang=\"en\">\n  <head>\n" +
"    <meta charset=\"utf-8\" />\n" +
"    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\n" +
"    <meta name=\"color-scheme\" content=\"light dark\" />\n" +
"    <title>BOM report from callavo x Rhino</title>\n" +
"    <meta name=\"description\" content=\"A generated bill of material report.\" />\n" +
"    <link\n      rel=\"stylesheet\"\n      href=\"" + cssFilename + "\"\n    />\n  </head>";

            m_lines.Add(content);

        }

        public void WriteTitle(string documentName, System.Drawing.Image previewImg)
        {
            // The name is encoded once and used in both the heading and the caption.
            documentName = System.Net.WebUtility.HtmlEncode(documentName);
            var titleHeader = "\n      <header class=\"container\"><hgroup>" +
    "\n        <h1>" + documentName + "</h1>" +
    "\n        <p>Virtual bill of material</p>" +
    "\n      </hgroup>\n    " +
    "\n      ";


            var targetPath = System.IO.Path.Combine(m_targetFolder, "preview.png");
            // Saved into the output folder and referenced by relative path.
            previewImg.Save(targetPath);

            var previewImageName = "./preview.png";

            // Closes the header opened in titleHeader and opens the main and section elements that
            // Finalize closes.
            var imageBlock = 
             "<figure>" +
              "\n          <img" +
              "\n            src=\"" + previewImageName + "\"" +
              "\n            alt=\"Preview image\"" +
              "\n          />" +
              "\n          <figcaption>" +
              "\n            Preview of the model " + documentName +
              "\n          </figcaption>" +
              "\n        </figure>" +
            "\n    </header>" +

            "\n    <main class=\"container\">" +
            "\n    <section>";

            var containerDivTable =
    "\n      <h2>Materials</h2>" +
    "\n        <div class=\"overflow-auto\">" +
    "\n          <table class=\"striped\">" +
    "\n            <thead>" +
    "\n              <tr>" +
    "\n                <th scope=\"col\">Part Name</th>" +
    "\n                <th scope=\"col\">Material name</th>" +
    "\n                <th scope=\"col\">Material preview</th>" +
    "\n              </tr>" +
    "\n            </thead>" +
    "\n            <tbody>";

            m_lines.Add(titleHeader);
            m_lines.Add(imageBlock);
            m_lines.Add(containerDivTable);



            
            return;

        }

        private void AddMaterialPreview(Rhino.DocObjects.Material material)
        {
            if (material != null)
            {
                // A 64x64 preview is embedded as a base64 data URI, so no separate image file is
                // written.
                var tex = TextureUtils.GetMaterialPreview(material, 64, 64);
                var base64 =  TextureUtils.ToBase64(tex);
                m_lines.Add("<td><img  src=\"data:image/jpg;base64," + base64 + "\"/></td>");
            }
            else
                m_lines.Add("<td>NOIMAGE</td>");
        }

        public void BeginLayer(string layername, Rhino.DocObjects.Material material)
        {
            m_lines.Add($"<tr>");
            var LayerName = m_indentLevel + "&#x2022; " + System.Net.WebUtility.HtmlEncode(layername);
            // "Default" is shown when no material is given.
            string materialName = System.Net.WebUtility.HtmlEncode(material?.Name ?? "Default");
            m_lines.Add("<th scope=\"row\">" + LayerName + "</th>");
            m_lines.Add("<td>" + materialName + "</td>");

            //add preview image to line
            AddMaterialPreview(material);
            m_lines.Add($"</tr>");

            // Each nesting level adds four &nbsp; entities, 24 characters, which EndLayer removes.
            m_indentLevel += "&nbsp;&nbsp;&nbsp;&nbsp;";
        }

        public void EndLayer()
        {
            // Must follow a matching BeginLayer; with fewer than 24 characters, Remove throws.
            m_indentLevel = m_indentLevel.Remove(m_indentLevel.Length - 24, 24);
        }

        public void WriteObject(RhinoObject obj, Material material)
        {
            m_lines.Add($"<tr>");
            var objectName = obj.Name;
            // Unnamed objects are labelled with their id so each row can still be identified.
            if (string.IsNullOrEmpty(objectName)) { objectName = "Object [" + obj.Id.ToString() + "]"; }

            var objectWtIndent = m_indentLevel + "&rdsh; " + System.Net.WebUtility.HtmlEncode(objectName);

            string materialName = System.Net.WebUtility.HtmlEncode(material?.Name ?? "Default");

            m_lines.Add("<th scope=\"row\">" + objectWtIndent + "</th>");
            m_lines.Add("<td>" + materialName + "</td>");
            AddMaterialPreview(material);
            m_lines.Add("</tr>");
        }

        public bool Finalize()
        {
            // Closes the table, div, section and main elements opened in WriteTitle.
            m_lines.Add("</tbody></table></div></section></main>");

            m_lines.Add(" <footer class=\"container\">\n      <small" +
">Virtual BOM generated with <a href=\"https://vendor.example\">callavo x rhino</a> </small>\n    </footer>");
            m_lines.Add($"</body></html>");

            // Writes each chunk as a line, replacing any existing file; the method returns true
            // whenever this call does not throw.
            File.WriteAllLines(m_filepath, m_lines);
            return true;
        }
    }
}
