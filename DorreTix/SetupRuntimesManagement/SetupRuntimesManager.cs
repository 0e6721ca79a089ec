/*
 * Loads the setup runtime catalogue on construction, from Runtimes.xml in the DSInstaller\Starts
 * folder beside the executing assembly. Only runtimes marked Supported are kept, indexed by their
 * Id. A missing or malformed file, or two supported runtimes with the same Id, makes the
 * constructor throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using DreamShield.Deployment;

namespace DorreTix.SetupRuntimesManagement
{
    public class SetupRuntimesManager
    {
        /// <summary>
        /// Static, so the serializer for SetupRuntimes is built once and shared by every instance.
        /// </summary>
        private static XmlSerializer setupRuntimesSerializer = new XmlSerializer(typeof(SetupRuntimes));
        //Variables
        private String _runtimesFileDirectory;      // Valeur par défaut : '[Chemin de l'application]\DSInstaller\Starts'
        private String _runtimesFile;               // Valeur par défaut : '[chemin défini par _runtimesFileDirectory]\Runtimes.xml'
        private Dictionary<int, SetupRuntimes_Runtime> _runtimes;

        //Propriétés
        public virtual String RuntimesFileDirectory
        {
            get { return _runtimesFileDirectory; }
            protected set { _runtimesFileDirectory = value; }
        }
        public virtual String RuntimesFile
        {
            get { return _runtimesFile; }
            protected set { _runtimesFile = value; }
        }
        public virtual Dictionary<int, SetupRuntimes_Runtime> Runtimes
        {
            get { return _runtimes; }
            protected set { _runtimes = value; }
        }

        //Constructeur
        public SetupRuntimesManager()
        {
            // The base path comes from the assembly location, not the current directory, so the
            // working folder does not affect which catalogue is read.
            RuntimesFileDirectory = Utils.CombinePaths(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DSInstaller", "Starts");
            RuntimesFile = Utils.CombinePaths(RuntimesFileDirectory, "Runtimes.xml");
            // Must be created before LoadRuntimes, which adds to it. Because that call is virtual
            // and made from the constructor, an override runs before a derived constructor body.
            Runtimes = new Dictionary<int, SetupRuntimes_Runtime>();

            // Chargement des runtimes du fichier XML
            LoadRuntimes();
        }

        //Méthodes protected
        protected virtual void LoadRuntimes()
        {
            using (FileStream fs = new FileStream(RuntimesFile, FileMode.Open, FileAccess.Read))
            {
                SetupRuntimes runtimes = (SetupRuntimes)setupRuntimesSerializer.Deserialize(fs);
                foreach (SetupRuntimes_Runtime runtime in runtimes.Runtimes)
                    if (runtime.Supported)
                    {
                        // The check happens after the Supported filter, so an unsupported runtime
                        // may share an id with a supported one, while two supported runtimes with
                        // id 3 throw.
                        if (Runtimes.ContainsKey(runtime.Id))
                            throw new InvalidDataException(String.Format("Le fichier {0} n'est pas valide : plusieurs runtimes ont pour id la valeur '{1}'", RuntimesFile, runtime.Id));
                        Runtimes[runtime.Id] = runtime;
                    }
            }
        }
    }
}
