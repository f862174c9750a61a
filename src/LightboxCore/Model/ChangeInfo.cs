using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// How an element of a reference changed and what the user has not yet acknowledged of it
    /// </summary>
    public class ChangeInfo
    {
        public int ReferenceId { get; set; } = -1;
        public string ExternalId { get; set; }
        public int OtgId { get; set; }
        public int LmvId { get; set; }
        public int? PrevLmvId { get; set; }
        public ChangeTypeEnum ChangeType { get; set; }
        /// <summary>
        /// The names of the 3D views the element is or was in
        /// </summary>
        public HashSet<string> Views { get; set; } = new HashSet<string>();
        public List<PropertyChange> PropertyChanges { get; set; } = new List<PropertyChange>();
        /// <summary>
        /// The element's box before and after the change
        /// </summary>
        public KeyValuePair<BoundingBox, BoundingBox> GeomChange { get; set; }

        public ChangeInfo()
        {
        }

        public ChangeInfo(ChangeInfo other)
        {
            ReferenceId = other.ReferenceId;
            ExternalId = other.ExternalId;
            OtgId = other.OtgId;
            LmvId = other.LmvId;
            PrevLmvId = other.PrevLmvId;
            ChangeType = other.ChangeType;
            Views = new HashSet<string>(other.Views);
            foreach (PropertyChange pc in other.PropertyChanges)
            {
                PropertyChanges.Add(new PropertyChange(pc.Category, pc.Name, pc.OldValue, pc.NewValue));
            }
            GeomChange = other.GeomChange;
        }

        public ChangeInfo(int referenceId, int otgId, string externalId, int lmvId, int? prevLmvId, ChangeTypeEnum changeType)
        {
            ReferenceId = referenceId;
            OtgId = otgId;
            ExternalId = externalId;
            LmvId = lmvId;
            PrevLmvId = prevLmvId;
            ChangeType = changeType;
        }

        /// <summary>
        /// Sets the names of the views the element is or was in
        /// </summary>
        public void SetViews(HashSet<string> views)
        {
            Views = new HashSet<string>(views);
        }

        /// <summary>
        /// Records a property's change of value
        /// </summary>
        public void AddPropertyChange(string category, string name, string oldValue, string newValue)
        {
            PropertyChanges.Add(new PropertyChange(category, name, oldValue, newValue));
        }

        /// <summary>
        /// Works a newer change of the same element into this one, keeping what the user has not acknowledged:
        /// a property keeps its first old value and takes the newer value, views are joined, the first old box is kept with the newer box
        /// </summary>
        public void Merge(ChangeInfo newer)
        {
            OtgId = newer.OtgId;
            LmvId = newer.LmvId;
            if (ChangeTypeEnum.ChangeTypeCreated != ChangeType)
            {
                ChangeType = newer.ChangeType;
            }
            Views.UnionWith(newer.Views);
            foreach (PropertyChange pc in newer.PropertyChanges)
            {
                PropertyChange existing = PropertyChanges.Find(x => x.Category == pc.Category && x.Name == pc.Name);
                if (null != existing)
                {
                    existing.NewValue = pc.NewValue;
                }
                else
                {
                    AddPropertyChange(pc.Category, pc.Name, pc.OldValue, pc.NewValue);
                }
            }
            if (null != newer.GeomChange.Key)
            {
                GeomChange = new KeyValuePair<BoundingBox, BoundingBox>(GeomChange.Key ?? newer.GeomChange.Key, newer.GeomChange.Value);
            }
        }

        /// <summary>
        /// A property's change of value
        /// </summary>
        public class PropertyChange
        {
            public string Category { get; set; }
            public string Name { get; set; }
            public string OldValue { get; set; }
            public string NewValue { get; set; }

            public PropertyChange(string category, string name, string oldValue, string newValue)
            {
                Category = category;
                Name = name;
                OldValue = oldValue;
                NewValue = newValue;
            }
        }
    }
}
