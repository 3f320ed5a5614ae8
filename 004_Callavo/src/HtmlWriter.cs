/*
 * Implements BomReporter.IWriter by building an HTML page as lines in memory and writing it to
 * disk in Finalize. The constructor copies a stylesheet resource next to the target file as
 * bom.css and adds the head. WriteTitle saves the preview image as preview.png in the same folder
 * and opens the header, main section and materials table. Each layer or object then becomes a
 * table row with its name, material name and a 64×64 preview, indented by the current nesting
 * depth.
 */
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Callavo
{
    public class HtmlWriter : BomReporter.IWriter
    {

        List<string> m_lines = new List<string>();
        string m_filepath;
        string m_targetFolder;
        /// <summary>
        /// Starts null; string concatenation treats null as empty, so the top level has no indent.
        /// </summary>
        string m_indentLevel;

        public HtmlWriter(string filename, Assembly cssAssembly, string cssResource)
        {
            m_filepath = filename;
            m_targetFolder = Path.GetDirectoryName(filename);
            var fullName = Path.Combine(m_targetFolder, "bom.css");
            var basicName = "./bom.css";
            // The page links bom.css and preview.png by relative path, so they must stay in the
            // same folder as the report.
            FileUtils.WriteResourceToFile(cssAssembly, cssResource, fullName);
            WriteHeader(basicName);
        }
        private void WriteHeader(string cssFilename)
        {
            var txt = $@"
<!DOCTYPE html>
<html lang=""en"">
  <head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
    <meta name=""color-scheme"" content=""light dark"" />
    <title>BOM report from callavo x Rhino</title>
    <meta name=""description"" content=""A generated bill of material report."" />
    <link
      rel=""stylesheet""
      href=""{cssFilename}""
    />
  </head>";
            m_lines.Add(txt);
        }

        public void WriteTitle(string documentName, Image previewImg)
        {
            string firstTxt = $@"
      <header class=""container""><hgroup>
        <h1>{documentName}</h1>
        <p>Virtual bill of material</p>
      </hgroup>
    
      ";
            var imgFilename = Path.Combine(m_targetFolder, "preview.png");
            previewImg.Save(imgFilename);
            var htmlImgFilename = "./preview.png";
            string imgTxt = $@"<figure>
          <img
            src=""{htmlImgFilename}""
            alt=""Preview image""
          />
          <figcaption>
            Preview of the model {documentName}
          </figcaption>
        </figure>
    </header>
    <main class=""container"">
    <section>";
            string tblTxt = $@"
      <h2>Materials</h2>
        <div class=""overflow-auto"">
          <table class=""striped"">
            <thead>
              <tr>
                <th scope=""col"">Part Name</th>
                <th scope=""col"">Material name</th>
                <th scope=""col"">Material preview</th>
              </tr>
            </thead>
            <tbody>";

            m_lines.Add(firstTxt);
            m_lines.Add(imgTxt);
            m_lines.Add(tblTxt);
        }

        void AddMaterialPreview(Rhino.DocObjects.Material material)
        {
            if (material != null)
            {
                // The preview is embedded in the row as a base64 data URI, so no separate file is
                // written for it.
                var img = TextureUtils.GetMaterialPreview(material, 64, 64);
                var base64Img = TextureUtils.ToBase64(img);
                m_lines.Add($@"<td><img  src=""data:image/jpg;base64,{base64Img}""/></td>");
            }
            else
                m_lines.Add("<td>NOIMAGE</td>");
        }
        public void BeginLayer(string layername, Rhino.DocObjects.Material material)
        {
            m_lines.Add("<tr>");
            string partName = m_indentLevel + "&#x2022; " + layername;
            var matName = material != null ? material.Name : null;
            if (matName == null)
                matName = "Default";


            m_lines.Add($@"<th scope=""row"">{partName}</th>");
            m_lines.Add("<td>" + matName + "</td>");
            AddMaterialPreview(material);
            m_lines.Add("</tr>");
            // Each nesting level adds four &nbsp; entities, 24 characters, which EndLayer removes
            // again.
            m_indentLevel += "&nbsp;&nbsp;&nbsp;&nbsp;";
        }

        public void EndLayer()
        {
            // Each call must follow a matching BeginLayer; after two levels the length goes from
            // 48 to 24.
            m_indentLevel = m_indentLevel.Remove(m_indentLevel.Length - 24, 24);
        }
        public void WriteObject(RhinoObject obj, Rhino.DocObjects.Material material)
        {
            string partName = obj.Name;
            m_lines.Add("<tr>");
            if (string.IsNullOrEmpty(partName))
                partName = "Object [" + obj.Id.ToString() + "]";
            partName = m_indentLevel + "&rdsh; " + partName;
            var matName = material != null ? material.Name : null;
            if (matName == null)
                matName = "Default";
            m_lines.Add($@"<th scope=""row"">{partName}</th>");

            m_lines.Add("<td>" + matName + "</td>");
            AddMaterialPreview(material);
            m_lines.Add("</tr>");
        }

        public bool Finalize()
        {
            m_lines.Add("</tbody></table></div></section></main>");
            m_lines.Add(@" <footer class=""container"">
      <small>Virtual BOM generated with <a href=""https://vendor.example"">callavo x rhino</a> </small>
    </footer>");

            m_lines.Add("</body></html>");
            // Writes every collected line to the file in one call and returns true once the write
            // finishes.
            File.WriteAllLines(m_filepath, m_lines);
            return true;
        }
    }
}
