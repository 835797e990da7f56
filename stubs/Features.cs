// Stand-in for SharePoint: features, their definitions (read from Feature.xml) and receivers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { Farm, WebApplication, Site, Web }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
        public SPFeatureDefinition Definition { get; internal set; }
    }

    public class SPFeatureProperty
    {
        public string Name { get; internal set; }
        public string Value { get; set; }
    }

    public class SPFeaturePropertyCollection
    {
        private readonly List<SPFeatureProperty> items = new List<SPFeatureProperty>();

        /// <summary>Null where the feature has no such property.</summary>
        public SPFeatureProperty this[string name]
        {
            get { return items.Find(p => p.Name == name); }
        }

        internal void Add(SPFeatureProperty property) { items.Add(property); }
    }

    public class SPFeatureDefinition
    {
        public Guid Id { get; private set; }
        /// <summary>
        /// In this stub DisplayName holds the Title attribute; in SharePoint it is the name of the
        /// feature's folder.
        /// </summary>
        public string DisplayName { get; private set; }
        public SPFeatureScope Scope { get; private set; }
        public string RootDirectory { get; private set; }
        public string ReceiverAssembly { get; private set; }
        public string ReceiverClass { get; private set; }
        public SPFeaturePropertyCollection Properties { get; private set; }

        /// <summary>Reads a feature's Feature.xml: Id, Title, Scope, receiver and properties.</summary>
        internal static SPFeatureDefinition Load(string featureXmlPath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(featureXmlPath);
            XmlElement root = doc.DocumentElement;
            // Element manifests and activation dependencies are never read here, so activation
            // only runs the receiver. SharePoint also provisions the elements that the feature's
            // manifests declare.
            SPFeatureDefinition definition = new SPFeatureDefinition
            {
                Id = new Guid(root.GetAttribute("Id")),
                DisplayName = root.GetAttribute("Title"),
                Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), root.GetAttribute("Scope"), true),
                RootDirectory = Path.GetDirectoryName(Path.GetFullPath(featureXmlPath)),
                ReceiverAssembly = root.GetAttribute("ReceiverAssembly"),
                ReceiverClass = root.GetAttribute("ReceiverClass"),
                Properties = new SPFeaturePropertyCollection()
            };
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.LocalName != "Properties") continue;
                foreach (XmlNode property in node.ChildNodes)
                    if (property is XmlElement && property.LocalName == "Property")
                        definition.Properties.Add(new SPFeatureProperty
                        {
                            Name = ((XmlElement)property).GetAttribute("Key"),
                            Value = ((XmlElement)property).GetAttribute("Value")
                        });
            }
            return definition;
        }

        /// <summary>Creates the receiver that Feature.xml names, or null where it names none.</summary>
        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(ReceiverClass)) return null;
            Type type = Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true);
            return (SPFeatureReceiver)Activator.CreateInstance(type, true);
        }
    }

    public class SPFeatureDefinitionCollection : IEnumerable
    {
        private readonly List<SPFeatureDefinition> items = new List<SPFeatureDefinition>();

        public SPFeatureDefinition this[Guid id]
        {
            get { return items.Find(d => d.Id == id); }
        }

        /// <summary>Installs the feature that a Feature.xml describes and runs FeatureInstalled.</summary>
        public SPFeatureDefinition Add(string featureXmlPath)
        {
            SPFeatureDefinition definition = SPFeatureDefinition.Load(featureXmlPath);
            if (this[definition.Id] != null)
                throw new SPException("The feature " + definition.Id + " is already installed.");
            items.Add(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureInstalled(new SPFeatureReceiverProperties { Definition = definition });
            return definition;
        }

        /// <summary>Runs FeatureUninstalling, then removes the feature from the farm.</summary>
        public void Remove(Guid id)
        {
            SPFeatureDefinition definition = this[id];
            if (definition == null) throw new SPException("The feature " + id + " is not installed.");
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties { Definition = definition });
            items.Remove(definition);
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPFeature
    {
        public SPFeatureDefinition Definition { get; internal set; }
        public Guid DefinitionId { get { return Definition.Id; } }
        /// <summary>The web application, site collection or web the feature is active on.</summary>
        public object Parent { get; internal set; }
    }

    public class SPFeatureCollection
    {
        private readonly object parent;
        private readonly SPFeatureScope scope;
        private readonly List<SPFeature> items = new List<SPFeature>();

        internal SPFeatureCollection(object parent, SPFeatureScope scope)
        {
            this.parent = parent;
            this.scope = scope;
        }

        /// <summary>Null where the feature is not active here.</summary>
        public SPFeature this[Guid featureId]
        {
            get { return items.Find(f => f.DefinitionId == featureId); }
        }

        /// <summary>Activates an installed feature of this scope and runs its FeatureActivated.</summary>
        public SPFeature Add(Guid featureId)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null) throw new SPException("The feature " + featureId + " is not installed in this farm.");
            if (definition.Scope != scope)
                throw new SPException(string.Format("The feature {0} is scoped to {1}, not {2}.", definition.DisplayName, definition.Scope, scope));
            if (this[featureId] != null)
                throw new SPException("The feature " + definition.DisplayName + " is already activated.");
            SPFeature feature = new SPFeature { Definition = definition, Parent = parent };
            items.Add(feature);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver == null) return feature;
            try
            {
                receiver.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature, Definition = definition });
            }
            catch
            {
                items.Remove(feature);
                throw;
            }
            return feature;
        }

        /// <summary>Runs FeatureDeactivating while the feature is still active, then removes it.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null) throw new SPException("The feature " + featureId + " is not activated here.");
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature, Definition = feature.Definition });
            items.Remove(feature);
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }
}
