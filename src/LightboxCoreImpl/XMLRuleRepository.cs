/*
 * Keeps Rule objects in an in-memory list that is loaded from and written back to one XML file
 * with XmlSerializer. GetInstance lazily creates a single shared instance and loads the file into
 * it. Configure sets the file path and drops that instance, so the next GetInstance reloads from
 * the new file; Configure therefore belongs before the first GetInstance. Add, AddRange, Remove
 * and RemoveRange each rewrite the whole file, while the lookups scan the list linearly by id or
 * trigger.
 */
using LightboxCore.Model;
using LightboxCore.Repository;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LightboxCoreImpl
{
    public class XMLRuleRepository : IRepository<Rule>
    {
        private List<Rule> _rules;
        /// <summary>
        /// Full path of the backing file, static and so shared by every instance; set only by
        /// Configure and read on each load and save.
        /// </summary>
        private static string XmlFilePath = "";
        /// <summary>
        /// Shared instance, reset to null by Configure and by a failed read so the next GetInstance
        /// builds and loads a fresh one.
        /// </summary>
        private static XMLRuleRepository Instance = null;

        public event EventHandler<RepositoryModifiedEventArgs<Rule>> EntitiesAdded;
        public event EventHandler<RepositoryModifiedEventArgs<Rule>> EntitiesRemoved;
        public event EventHandler<RepositoryEntityModifiedArgs<Rule>> EntitiesModified;

        /// <summary>
        /// Gets the singleton instance of this class
        /// </summary>
        /// <returns></returns>
        public static XMLRuleRepository GetInstance()
        {
            // The first call, or the first after Configure or a failed read, creates and loads the
            // instance; later calls return it without rereading the file.
            if (Instance == null)
            {
                Instance = new XMLRuleRepository();
                // If the read throws, ReadXML has already cleared Instance, so the exception
                // reaches the caller and the next call retries the load.
                Instance.ReadXML();
            }
            return Instance;
        }

        #region Constructors
        private XMLRuleRepository()
        {
            _rules = new List<Rule>();
        }
        #endregion

        /// <summary>
        /// Use this function to configure the default location where the xml file lives.
        /// </summary>
        /// <param name="xmlFilePath"></param>
        public static void Configure(string xmlFilePath, string xmlFileName)
        {
            // Joins the directory and the file name, adding a separator between them when needed.
            XmlFilePath = Path.Combine(xmlFilePath, xmlFileName);
            // force the next instance to be created
            Instance = null;
        }

        public Rule Add(Rule entity)
        {
            _rules.Add(entity);
            // A single add rewrites the whole file at once.
            SaveChanges();
            return entity;
        }

        /// <summary>
        /// Adds all entities to our repository.
        /// </summary>
        /// <param name="entities"></param>
        public void AddRange(IEnumerable<Rule> entities)
        {
            foreach (Rule rule in entities)
            {
                _rules.Add(rule);
            }
            // The file is written once after all entities are appended, not once per entity.
            SaveChanges();
        }


        public void Dispose()
        {

        }

        public IEnumerator<Rule> GetEnumerator()
        {
            return _rules.GetEnumerator();
        }

        public bool Remove(Rule entity)
        {
            // List.Remove drops only the first equal rule; the file is rewritten even when nothing
            // matched and false is returned.
            var retVal = _rules.Remove(entity);
            SaveChanges();
            return retVal;
        }

        public void RemoveRange(IEnumerable<Rule> entities)
        {
            foreach (Rule rule in entities)
            {
                _rules.Remove(rule);
            }
            SaveChanges();
        }

        public bool Update(Rule entity)
        {

            return false;
        }

        public void SaveChanges()
        {
            SaveXML();
        }

        public Rule GetRuleById(Guid ruleId)
        {
            Rule retVal = null;
            if (_rules != null)
            {
                foreach (Rule rule in _rules)
                {
                    // The first rule with a matching id wins; null is returned when none matches.
                    if (rule.Id == ruleId)
                    {
                        retVal = rule;
                        break;
                    }
                }
            }
            return retVal;
        }

        public List<Guid> GetRulesByTrigger(RuleTriggerEnum trigger)
        {
            List<Guid> retVal = new List<Guid>();
            if (_rules != null)
            {
                foreach (Rule rule in _rules)
                {
                    // Rules store their trigger as a string, so the enum is turned into its string
                    // form and compared with case-sensitive string equality.
                    if (rule.Trigger == RuleTrigger.GetString(trigger))
                    {
                        retVal.Add(rule.Id);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gets a list of rule ids
        /// </summary>
        /// <returns></returns>
        public List<Guid> GetRulesIds()
        {
            List<Guid> retVal = new List<Guid>();
            if (_rules != null)
            {
                foreach (Rule rule in _rules)
                {
                    retVal.Add(rule.Id);
                }
            }
            return retVal;
        }


        IEnumerator IEnumerable.GetEnumerator()
        {
            return _rules.GetEnumerator();
        }

        #region Read / Write Methods to/from disk
        private void SaveXML()
        {
            if (_rules != null)
            {
                // StreamWriter creates or truncates the file, so each save replaces all earlier
                // content with the current list.
                using (TextWriter writer = new StreamWriter(XmlFilePath))
                {
                    var serializer = new XmlSerializer(typeof(List<Rule>));
                    serializer.Serialize(writer, _rules);
                }
            }
        }
        private List<Rule> ReadXML()
        {
            // Clearing first means a missing file leaves the repository empty.
            _rules.Clear();
            if (File.Exists(XmlFilePath))
            {
                try
                {
                    using (var reader = new FileStream(XmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var serializer = new XmlSerializer(typeof(List<Rule>));
                        // Replaces the list object itself with the deserialized one; the null
                        // checks in SaveXML and the lookups guard against this yielding null.
                        _rules = serializer.Deserialize(reader) as List<Rule>;
                    }
                }
                catch (Exception)
                {
                    // an unreadable file must not be taken for an empty one and overwritten
                    Instance = null;
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }
            return _rules;
        }
        #endregion
    }
}
