/*
 * Storage contract for profiles and tag categories, each scoped by company id. It also links a tag
 * category to a profile, or unlinks it, by the tag's id.
 */
using System;
using System.Collections.Generic;
using TranscriptionDataProcessor.Models.Transcript;

namespace VoiceAnalytics.Repository.Interfaces
{
    public interface IProfileRepository
    {
        /// <summary>
        /// The only member that takes no company id.
        /// </summary>
        IEnumerable<Profile> All();
        void Add(Profile profile, string companyId);
        Profile Get(Guid id, string companyId);
        void Update(Profile profile, string companyId);
        void Delete(Guid id, string companyId);
        void AddTagCategory(TagCategory tag, string companyId);
        TagCategory GetTagCategory(Guid id, string companyId);
        void UpdateTagCategory(TagCategory tag, string companyId);
        void DeleteTagCategory(Guid id, string companyId);
        void AssociateTagCategoryToProfile(Profile profile, Guid tagId, string companyId);
        void RemoveTagCategoryFromProfile(Profile profile, Guid tagId, string companyId);
    }
}
