// Stand-in for the installation's XML project formatter (see README): builds a CInstallerProject in
// an in-memory database from an XML project whose attributes are the public property names of the
// project's classes.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorreTix;
using DreamShield.Data.Implementations.Luna;
using DreamShield.IO.Utils.VFS;
using Meta = DorreTix.CInstallerProject.FilesDefMetaAttributeNames;

namespace DreamShield.Deployment.ProjectFormatter.Xml
{
    /// <summary>
    /// Reads XML projects: a Project element with CD, Media, Component (nested, with MergeModule)
    /// and Directory (nested, with File and Link) elements.
    /// </summary>
    public class DSXmlFormatter
    {
        /// <summary>
        /// Attributes that hold paths, taken relative to the XML's folder.
        /// </summary>
        private static readonly string[] PathAttributes = { "CompilerOutputDir", "CompileWithUpdateDescriptors_Path", "ModuleFilePath", "SetupIcon", "Source" };

        private string folder;

        public CInstallerProject DeSerialize(string xmlFile)
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(xmlFile));
            XElement root = XDocument.Load(xmlFile).Root;
            var project = new CInstallerProject(LunaDatabaseFactory.Factory.Create());
            Assign(project, root);
            foreach (XElement x in root.Elements("CD")) Assign(project.CDsContainer[(string)x.Attribute("CDName")], x, "CDName");
            foreach (XElement x in root.Elements("Media")) Assign(project.MediasContainer[(string)x.Attribute("MediaName")], x, "MediaName");
            foreach (XElement x in root.Elements("Component")) AddComponent(project.MainComponentsDefinition, x);
            foreach (XElement x in root.Elements("Directory")) AddElement(project.EmbeddedFilesRoot, x);
            return project;
        }

        private void AddComponent(CInstallerComponentDefinition parent, XElement x)
        {
            CInstallerComponentDefinition component = parent.Child(new Guid((string)x.Attribute("ComponentGuid")), true);
            Assign(component, x, "ComponentGuid");
            foreach (XElement m in x.Elements("MergeModule"))
                Assign(component.MergeModules[new Guid((string)m.Attribute("ModuleGuid") ?? Guid.Empty.ToString())], m, "ModuleGuid");
            foreach (XElement c in x.Elements("Component")) AddComponent(component, c);
        }

        /// <summary>
        /// A Directory, File or Link; Component, Source and Target go to the $packet, $src and
        /// $target meta, other attributes (the SC* of a link) to the meta of the same name.
        /// </summary>
        private void AddElement(IVFSDirectory parent, XElement x)
        {
            string name = (string)x.Attribute("Name") ?? Path.GetFileName((string)x.Attribute("Source"));
            IVFSElement e = x.Name == "Directory" ? (IVFSElement)parent.GetDirectory(name, true) : parent.GetFile(name, FileOpenMode.Create);
            if (x.Name == "Link") e.Meta[Meta.ARG_Ext_Type].Value = CInstallerProject.MetaStdExtTypes.TYPE_ShellLink;
            foreach (XAttribute a in x.Attributes().Where(a => a.Name != "Name"))
            {
                if (a.Name == "Component") e.Meta[Meta.ARG_ParentComponent].setValue<Guid>(new Guid(a.Value));
                else if (a.Name == "Source") e.Meta[Meta.ARG_FILE_SrcFile].Value = Path.Combine(folder, a.Value);
                else if (a.Name == "Target") e.Meta[Meta.ARG_TargetName].Value = a.Value;
                else e.Meta[a.Name.LocalName].Value = a.Value;
            }
            foreach (XElement c in x.Elements()) AddElement((IVFSDirectory)e, c);
        }

        /// <summary>
        /// Sets each attribute, but those skipped, on the property of the same name.
        /// </summary>
        private void Assign(object target, XElement x, params string[] skip)
        {
            foreach (XAttribute a in x.Attributes().Where(a => !skip.Contains(a.Name.LocalName)))
            {
                var p = target.GetType().GetProperty(a.Name.LocalName);
                if (p == null) throw new InvalidDataException("Unknown attribute " + a.Name + " on " + x.Name);
                string value = PathAttributes.Contains(p.Name) ? Path.Combine(folder, a.Value) : a.Value;
                p.SetValue(target, p.PropertyType == typeof(Icon) ? new Icon(value) : TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(value), null);
            }
        }
    }
}
