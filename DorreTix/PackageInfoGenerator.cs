/*
 * Writes a description of a product and its component tree into a Luna database: name, author,
 * company, GUID and version go under PackageInfo/MainDescriptor, and components go from
 * PackageInfo/Components/Main downward. The tree comes from either a CInstallerProject or an
 * InstallationPackage. Each source has a path overload that creates, fills, commits and closes the
 * database, and a key overload that only fills a given entry. Components are written recursively,
 * each child under a key named by its GUID. For packages, the FileInfos map, filled by callers and
 * keyed by component GUID, adds a file list to each matching component.
 */
using System;
using System.Collections.Generic;
using DreamShield.Deployment.Package;
using System.IO;
using DreamShield.Deployment;
using DreamShield.Deployment.Driver;
using DreamShield.Data;
using DreamShield.Data.Collections;
using DreamShield.Data.Implementations.Luna;

namespace DorreTix
{
    /// <summary>
    /// This class is responsive for generate all project|package data to the project|package files.
    /// </summary>
    public class PackageInfoGenerator
    {
        /// <summary>
        /// Holds the FileInfo of one file; the protected setter lets derived classes supply it
        /// differently.
        /// </summary>
        public class FileDescriptorInfo
        {
            public virtual FileInfo Info { get; protected set; }

            public FileDescriptorInfo(FileInfo fi)
            {
                Info = fi;
            }
        }

        public PackageInfoGenerator()
        {
            // Starts empty; nothing in this class adds to it, and only GenerateComponentDataInfo
            // reads it.
            FileInfos = new Dictionary<Guid, Dictionary<String, FileDescriptorInfo>>();
        }

        #region Project Info

        /// <summary>
        /// Creates the database at file_path, commits it once generation succeeds and always closes
        /// it, so a failed generation saves no partial tree.
        /// </summary>
        public virtual void GenerateProjectInfoFile(String file_path, CInstallerProject refProject)
        {
            var database = LunaDatabaseFactory.Factory.Create(file_path, true);

            try
            {
                var root = database.RootKey;
                GenerateProjectInfoFile(root, refProject);
                database.Commit();
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Fills the given entry without committing, so whoever owns the database decides when to
        /// save.
        /// </summary>
        public virtual void GenerateProjectInfoFile(IDataEntry rootKey, CInstallerProject refProject)
        {
            var mainDescriptorKey = rootKey.Child("PackageInfo/MainDescriptor");
            var componentsKey = rootKey.Child("PackageInfo/Components");

            // Add
            mainDescriptorKey["ProductName"].Value = refProject.ProductName;
            mainDescriptorKey["Author"].Value = refProject.ProductAuthor;
            mainDescriptorKey["Company"].Value = refProject.ProductCompany;
            mainDescriptorKey["Guid"].setValue<Guid>(refProject.ProductGuid);
            mainDescriptorKey["Version"].setValue<DoubleVersion>(refProject.ProductFullVersion);
            // Add components
            GenerateComponentInfo(componentsKey.Child("Main"), refProject.MainComponentsDefinition, refProject);
        }

        /// <summary>
        /// Walks the project tree depth-first. It writes name, description and version, then
        /// recurses into each child GUID, resolved through project.ComponentByGuid, under a key
        /// named by ComponentGuidString. Unlike the package variant, it writes no file data.
        /// </summary>
        public void GenerateComponentInfo(IDataEntry key, CInstallerComponentDefinition projectComponent, CInstallerProject project)
        {
            key["Name"].Value = projectComponent.ComponentName;
            key["Description"].Value = projectComponent.ComponentDescription;
            key["Version"].setValue<Double>(projectComponent.ComponentVersion);
            CInstallerComponentDefinition comp = null;
            foreach (Guid childGuid in projectComponent.Childs)
            {
                comp = project.ComponentByGuid(childGuid);
                GenerateComponentInfo(key.Child(comp.ComponentGuidString, true), comp, project);
            }
        }

        #endregion Project Info

        #region PackageInfo

        /// <summary>
        /// Same commit and close as the project overload; an exception leaves nothing committed.
        /// </summary>
        public virtual void GeneratePackageInfoFile(String file_path, InstallationPackage refPackage)
        {
            var database = LunaDatabaseFactory.Factory.Create(file_path, true);

            try
            {
                var root = database.RootKey;
                GeneratePackageInfoFile(root, refPackage);
                database.Commit();
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Package counterpart of the key overload above; it also leaves committing to the caller.
        /// </summary>
        public virtual void GeneratePackageInfoFile(IDataEntry rootKey, InstallationPackage refPackage)
        {
            var mainDescriptorKey = rootKey.Child("PackageInfo/MainDescriptor");
            var componentsKey = rootKey.Child("PackageInfo/Components");

            // Add
            mainDescriptorKey["ProductName"].Value = refPackage.ProductName;
            mainDescriptorKey["Author"].Value = refPackage.ProductAuthor;
            mainDescriptorKey["Company"].Value = refPackage.ProductCompany;
            mainDescriptorKey["Guid"].setValue<Guid>(refPackage.ProductGuid);
            mainDescriptorKey["Version"].setValue<DoubleVersion>(refPackage.ProductVersion);
            // Add components
            GenerateComponentInfo(componentsKey.Child("Main"), refPackage.PackageComponents.FindComponent(refPackage.PackageComponents.RootComponentGuid), refPackage.PackageComponents);
        }

        /// <summary>
        /// Same depth-first walk as the project variant, but each component also gets its file list
        /// before its children are visited.
        /// </summary>
        private void GenerateComponentInfo(IDataEntry key, PackageComponent packageComponent, PackageComponentsContainer packageComponentsContainer)
        {
            key["Name"].Value = packageComponent.ComponentName;
            key["Description"].Value = packageComponent.ComponentDescription;
            key["Version"].setValue<Double>(packageComponent.ComponentVersion);
            GenerateComponentDataInfo(key, packageComponent);
            PackageComponent childComp;
            foreach (Guid childGuid in packageComponent.ChildComponents)
            {
                childComp = packageComponentsContainer.FindComponent(childGuid);
                GenerateComponentInfo(key.Child(childComp.ComponentGuid.ToString(), true), childComp, packageComponentsContainer);
            }
        }

        /// <summary>
        /// Components with no entry in FileInfos get no Data/Files list. Otherwise each inner entry
        /// adds one list item, so a component with three files gets three items, in the
        /// dictionary's enumeration order.
        /// </summary>
        private void GenerateComponentDataInfo(IDataEntry key, PackageComponent packageComponent)
        {
            if (FileInfos.ContainsKey(packageComponent.ComponentGuid))
            {
                var dict = FileInfos[packageComponent.ComponentGuid];
                var filesList = new DataEntryList(key.Property("Data/Files"));
                IDataEntry fileEntry;
                FileInfo fi;
                foreach (var element in dict)
                {
                    fileEntry = filesList.Add();
                    fi = element.Value.Info;
                    // Only the bare file name is stored, not the inner dictionary key or the full
                    // path, so two files named setup.ini in different folders give identical
                    // SrcName values.
                    fileEntry["SrcName"].Value = fi.Name;
                    // FileInfo.Length throws FileNotFoundException if the file no longer exists at
                    // this point.
                    fileEntry["Length"].setValue<Int64>(fi.Length);
                    fileEntry["CreationDate"].setValue<DateTime>(fi.CreationTime);
                    fileEntry["ModifyDate"].setValue<DateTime>(fi.LastWriteTime);
                }
            }
        }

        #endregion PackageInfo

        private Dictionary<Guid, Dictionary<String, FileDescriptorInfo>> _filesInfo;
        public virtual Dictionary<Guid, Dictionary<String, FileDescriptorInfo>> FileInfos
        {
            get { return _filesInfo; }
            protected set { _filesInfo = value; }
        }

        /// <summary>
        /// Empties the outer map so that file lists from an earlier run are not attached to a later
        /// component with the same GUID.
        /// </summary>
        public virtual void Clear()
        {
            FileInfos.Clear();
        }
    }
}
