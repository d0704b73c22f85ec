using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Documents.Client;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository;
using VoiceAnalytics.Repository.Interactions;
using Xunit;

namespace WebJob.Tests
{
    /// <summary>
    /// The debug commands over the Cosmos DB repositories, checked in the stored documents.
    /// </summary>
    public class RepositoryJobsTests
    {
        private readonly RepositoryFactory repositories = Local.Repositories();

        private Interaction AddInteraction(string company, string conversation = null, params Guid[] profiles)
        {
            var interaction = new Interaction
            {
                InteractionId = Guid.NewGuid(),
                RecordingId = Guid.NewGuid().ToString(),
                CustomerId = company,
                ConversationId = conversation,
                Profiles = profiles.ToList()
            };
            repositories.GetInteractionRepository().Add(interaction);
            return interaction;
        }

        private bool Stored(Interaction interaction) =>
            repositories.GetInteractionRepository().Get(interaction.RecordingId, interaction.CustomerId).Any();

        private (Profile profile, TagCategory tag) AddLinkedProfile()
        {
            var profiles = repositories.GetProfileRepository();
            var profile = new Profile { Id = Guid.NewGuid() };
            var tag = new TagCategory("linked");
            profiles.AddTagCategory(tag, "32769");
            profiles.Add(profile, "32769");
            profiles.AssociateTagCategoryToProfile(profile, tag.Id, "32769");
            return (profile, tag);
        }

        private static string Company() => new Random().Next(100000, 999999).ToString();

        [Fact]
        public void UpdateStoredProceduresTwice_ThenDeleteTagStillUnlinksItsProfiles()
        {
            Local.Run("debug", "updatestoredprocedures");
            Assert.DoesNotContain("Exception", Local.Run("debug", "updatestoredprocedures"));

            using (var client = Local.Cosmos())
            {
                var functions = client.CreateUserDefinedFunctionQuery(UriFactory.CreateDocumentCollectionUri("VoiceAnalytics", "Profiles")).ToList();
                Assert.Single(functions);
            }
            var (profile, tag) = AddLinkedProfile();
            Local.Run("debug", "deletetag", tag.Id.ToString());
            Assert.Null(repositories.GetProfileRepository().GetTagCategory(tag.Id, "32769"));
            Assert.Empty(repositories.GetProfileRepository().Get(profile.Id, "32769").TagCategories);
        }

        [Fact]
        public void SaveProfile_StoresAProfileLinkedBothWaysToTwoTags()
        {
            var before = repositories.GetProfileRepository().All().Select(p => p.Id).ToList();

            Local.Run("debug", "saveprofile");

            var profile = Assert.Single(repositories.GetProfileRepository().All(), p => !before.Contains(p.Id));
            Assert.Equal(2, profile.TagCategories.Count);
            foreach (var tagId in profile.TagCategories)
                Assert.Equal(new[] { profile.Id }, repositories.GetProfileRepository().GetTagCategory(tagId, "32769").Profiles);
        }

        [Fact]
        public void UpdateProfile_AddsARuleAndATagAndAProfileToTheFirstTag()
        {
            var (profile, tag) = AddLinkedProfile();

            Local.Run("debug", "updateprofile", profile.Id.ToString());

            var stored = repositories.GetProfileRepository().Get(profile.Id, "32769");
            Assert.Equal(0.5, Assert.Single(stored.TargetingRules).TranscriptionPercent);
            Assert.Equal(2, stored.TagCategories.Count);
            Assert.Equal(2, repositories.GetProfileRepository().GetTagCategory(tag.Id, "32769").Profiles.Count);
        }

        [Fact]
        public void DeleteProfile_RemovesItFromItsTags()
        {
            var (profile, tag) = AddLinkedProfile();

            Local.Run("debug", "deleteprofile", profile.Id.ToString());

            Assert.Null(repositories.GetProfileRepository().Get(profile.Id, "32769"));
            Assert.Empty(repositories.GetProfileRepository().GetTagCategory(tag.Id, "32769").Profiles);
        }

        [Fact]
        public void RemoveTag_UnlinksBothWaysAndNeedsTheTagId()
        {
            var (profile, tag) = AddLinkedProfile();

            Assert.Contains("Invalid debug command: removetag", Local.Run("debug", "removetag", profile.Id.ToString()));
            Local.Run("debug", "removetag", profile.Id.ToString(), tag.Id.ToString());

            Assert.Empty(repositories.GetProfileRepository().Get(profile.Id, "32769").TagCategories);
            Assert.Empty(repositories.GetProfileRepository().GetTagCategory(tag.Id, "32769").Profiles);
        }

        [Fact]
        public void DeleteInteraction_WithOrWithoutTheCompany()
        {
            string company = Company();
            var first = AddInteraction(company);
            var second = AddInteraction(company);

            Local.Run("debug", "deleteinteraction", first.InteractionId.ToString());
            Local.Run("debug", "deleteinteraction", second.InteractionId.ToString(), Company());
            Assert.False(Stored(first));
            Assert.True(Stored(second));

            Local.Run("debug", "deleteinteraction", second.InteractionId.ToString(), company);
            Assert.False(Stored(second));
        }

        [Fact]
        public void DeleteInteractionsByConversation_DeletesOnlyThatCompanysConversation()
        {
            string company = Company(), other = Company(), conversation = Guid.NewGuid().ToString();
            var deleted = new[] { AddInteraction(company, conversation), AddInteraction(company, conversation) };
            var kept = new[] { AddInteraction(other, conversation), AddInteraction(company, "another") };

            Local.Run("debug", "deleteinteractionsbyconversation", company, conversation);

            Assert.DoesNotContain(deleted, Stored);
            Assert.All(kept, i => Assert.True(Stored(i)));
        }

        [Fact]
        public void DeleteAllCompanyInteraction_KeepsOtherCompanies()
        {
            string company = Company(), other = Company();
            var deleted = new[] { AddInteraction(company), AddInteraction(company) };
            var kept = AddInteraction(other);

            Local.Run("debug", "deleteallcompanyinteraction", company);

            Assert.DoesNotContain(deleted, Stored);
            Assert.True(Stored(kept));
        }

        [Fact]
        public void QueryInteractions_PrintsTheProfilesInteractionsOfCompany32769()
        {
            var profile = Guid.NewGuid();
            var found = AddInteraction("32769", null, Guid.NewGuid(), profile);
            var others = new[] { AddInteraction("32769", null, Guid.NewGuid()), AddInteraction(Company(), null, profile) };

            string output = Local.Run("debug", "queryinteractions", profile.ToString());

            Assert.Contains(found.InteractionId.ToString(), output);
            Assert.All(others, i => Assert.DoesNotContain(i.InteractionId.ToString(), output));
        }

        [Fact]
        public void DeleteRuleSet_DeletesThatRuleSetOfCompany32769()
        {
            var ruleSets = repositories.GetRuleSetRepository();
            ruleSets.GetAll("32769");
            var deleted = new RuleSet { RuleSetId = Guid.NewGuid(), CompanyId = 32769 };
            var kept = new RuleSet { RuleSetId = Guid.NewGuid(), CompanyId = 32769 };
            using (var client = Local.Cosmos())
                foreach (var ruleSet in new[] { deleted, kept })
                    client.UpsertDocumentAsync(UriFactory.CreateDocumentCollectionUri("VoiceAnalytics", "RuleSets"), ruleSet).Wait();

            Local.Run("debug", "deleteruleset", deleted.RuleSetId.ToString());

            var left = ruleSets.GetAll("32769").Select(r => r.RuleSetId).ToList();
            Assert.DoesNotContain(deleted.RuleSetId, left);
            Assert.Contains(kept.RuleSetId, left);
        }
    }
}
