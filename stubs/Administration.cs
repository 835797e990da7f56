// Stand-in for SharePoint: the farm, its web applications, persisted objects, timer jobs and schedules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute { }

    /// <summary>An object kept in the farm's configuration under its parent, by type and name.</summary>
    public class SPPersistedObject
    {
        private readonly List<SPPersistedObject> children = new List<SPPersistedObject>();

        public string Name { get; set; }
        public SPPersistedObject Parent { get; private set; }

        protected SPPersistedObject() { }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            Parent = parent;
        }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id) : this(name, parent) { }

        /// <summary>The stored child of type T with that name, or null.</summary>
        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            return children.OfType<T>().FirstOrDefault(c => c.Name == name);
        }

        /// <summary>Stores the object under its parent; another object of its type and name there is refused.</summary>
        public virtual void Update()
        {
            if (Parent == null || Parent.children.Contains(this)) return;
            if (Parent.children.Any(c => c.GetType() == GetType() && c.Name == Name))
                throw new SPException(string.Format("An object of the type {0} named \"{1}\" already exists under the parent.", GetType().FullName, Name));
            Parent.children.Add(this);
        }

        public virtual void Delete()
        {
            if (Parent != null) Parent.children.Remove(this);
        }
    }

    public class SPFarm : SPPersistedObject
    {
        private int lastId = 1073741927;

        public static SPFarm Local { get; private set; }

        public List<SPWebApplication> WebApplications { get; private set; }
        public SPFeatureDefinitionCollection FeatureDefinitions { get; private set; }

        /// <summary>The login that SPWeb.CurrentUser stands for (the host's setting).</summary>
        public string CurrentUserLoginName { get; set; }

        private SPFarm() : base("Farm", null)
        {
            WebApplications = new List<SPWebApplication>();
            FeatureDefinitions = new SPFeatureDefinitionCollection();
            CurrentUserLoginName = "SHAREPOINT\\system";
        }

        /// <summary>Makes a new, empty farm the local one.</summary>
        public static SPFarm Create()
        {
            Local = new SPFarm();
            return Local;
        }

        internal int NextId() { return ++lastId; }

        /// <summary>The web application that serves the port, or null.</summary>
        public SPWebApplication GetWebApplication(int port)
        {
            return WebApplications.FirstOrDefault(w => w.Port == port);
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public SPSiteCollection Sites { get; private set; }
        public SPJobDefinitionCollection JobDefinitions { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public virtual bool IsAdministrationWebApplication { get { return false; } }

        /// <summary>A web application of the farm, served on 127.0.0.1 at the port.</summary>
        public SPWebApplication(SPFarm farm, string name, int port) : base(name, farm)
        {
            Port = port;
            Sites = new SPSiteCollection(this);
            JobDefinitions = new SPJobDefinitionCollection();
            Features = new SPFeatureCollection(this, SPFeatureScope.WebApplication);
            farm.WebApplications.Add(this);
            Update();
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication(SPFarm farm, int port) : base(farm, "SharePoint Central Administration", port) { }

        public override bool IsAdministrationWebApplication { get { return true; } }

        public static SPAdministrationWebApplication Local
        {
            get { return SPFarm.Local.WebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault(); }
        }
    }

    public class SPServer : SPPersistedObject { }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public class SPJobDefinitionCollection : IEnumerable
    {
        internal readonly List<SPJobDefinition> Items = new List<SPJobDefinition>();
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public SPWebApplication WebApplication { get { return Parent as SPWebApplication; } }

        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication) { }

        /// <summary>Stores the job and registers it in its web application's JobDefinitions.</summary>
        public override void Update()
        {
            base.Update();
            if (WebApplication != null && !WebApplication.JobDefinitions.Items.Contains(this))
                WebApplication.JobDefinitions.Items.Add(this);
        }

        public override void Delete()
        {
            if (WebApplication != null) WebApplication.JobDefinitions.Items.Remove(this);
            base.Delete();
        }

        public virtual void Execute(Guid targetInstanceId) { }
    }

    public abstract class SPSchedule
    {
        /// <summary>The first time after the given one at which the job runs.</summary>
        public abstract DateTime NextOccurrence(DateTime datum);
    }

    /// <summary>Once a day, at the start of its window.</summary>
    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour, BeginMinute, BeginSecond, EndHour, EndMinute, EndSecond;

        public override DateTime NextOccurrence(DateTime datum)
        {
            DateTime next = datum.Date.AddHours(BeginHour).AddMinutes(BeginMinute).AddSeconds(BeginSecond);
            return next > datum ? next : next.AddDays(1);
        }
    }

    /// <summary>Once an hour, at the start of its window.</summary>
    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute, EndMinute;

        public override DateTime NextOccurrence(DateTime datum)
        {
            DateTime next = datum.Date.AddHours(datum.Hour).AddMinutes(BeginMinute);
            return next > datum ? next : next.AddHours(1);
        }
    }

    /// <summary>Every Interval minutes, counted from midnight, at BeginSecond of the minute.</summary>
    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond, EndSecond, Interval;

        public override DateTime NextOccurrence(DateTime datum)
        {
            int interval = Math.Max(Interval, 1);
            int minutes = (int)(datum - datum.Date).TotalMinutes / interval * interval;
            DateTime next = datum.Date.AddMinutes(minutes).AddSeconds(BeginSecond);
            return next > datum ? next : next.AddMinutes(interval);
        }
    }
}
