/*
 * Checks that XMLRuleRepository writes rules to its XML file on each change and reads them back
 * when it is configured again, and how it reports write and read failures. Reload configures the
 * shared instance with a folder and file name and then fetches it, so each call reads the file
 * again. Each test works in a fresh temporary folder.
 */
using System;
using System.IO;
using LightboxCore.Model;
using LightboxCoreImpl;
using Xunit;

namespace Lightbox.Tests
{
    public class XMLRuleRepositoryTests
    {
        private static XMLRuleRepository Reload(string strFolder)
        {
            XMLRuleRepository.Configure(strFolder, "rules.xml");
            return XMLRuleRepository.GetInstance();
        }

        [Fact]
        public void RulesAreSavedReloadedFoundAndStayRemoved()
        {
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            XMLRuleRepository repo = Reload(strFolder);
            var added = new Rule { Id = Guid.NewGuid(), Trigger = RuleTrigger.GetString(RuleTriggerEnum.ElementAdded) };
            var removed = new Rule { Id = Guid.NewGuid(), Trigger = RuleTrigger.GetString(RuleTriggerEnum.ElementRemoved) };
            repo.Add(added);
            repo.AddRange(new[] { removed });

            repo = Reload(strFolder);
            // Ids come back in the order the rules were added, and GetRulesByTrigger returns ids,
            // not rules.
            Assert.Equal(new[] { added.Id, removed.Id }, repo.GetRulesIds());
            Assert.Equal(new[] { removed.Id }, repo.GetRulesByTrigger(RuleTriggerEnum.ElementRemoved));
            Assert.Equal(RuleTrigger.GetString(RuleTriggerEnum.ElementAdded), repo.GetRuleById(added.Id).Trigger);

            Assert.True(repo.Remove(repo.GetRuleById(added.Id)));
            repo = Reload(strFolder);
            Assert.Null(repo.GetRuleById(added.Id));
            Assert.Equal(new[] { removed.Id }, repo.GetRulesIds());
        }

        [Fact]
        public void AFailedSaveOrReadIsReportedAndTheFileIsKept()
        {
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            // The missing subfolder is never created, so the first Add fails at once with
            // DirectoryNotFoundException.
            XMLRuleRepository repo = Reload(Path.Combine(strFolder, "missing"));
            Assert.Throws<DirectoryNotFoundException>(() => repo.Add(new Rule { Id = Guid.NewGuid() }));

            File.WriteAllText(Path.Combine(strFolder, "rules.xml"), "not a rules file");
            // A file that is not rules XML makes configuring fail with InvalidOperationException
            // or a subtype, GetInstance fails after that as well, and the file itself is left
            // untouched.
            Assert.ThrowsAny<InvalidOperationException>(() => Reload(strFolder));
            Assert.ThrowsAny<InvalidOperationException>(() => XMLRuleRepository.GetInstance());
            Assert.Equal("not a rules file", File.ReadAllText(Path.Combine(strFolder, "rules.xml")));
        }
    }
}
