using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using TranscriptionDataProcessor.Models.Transcript;
using VoiceAnalytics.Repository.Interfaces;

namespace VoiceAnalytics.Repository.Profiles
{
    /// <summary>
    /// Profiles in the "Profiles" collection and tag categories in "TagCategories", their company in CompanyId.
    /// A profile lists its tag categories and a tag category its profiles; this repository keeps both sides.
    /// </summary>
    public class ProfileRepositoryCosmosDB : IProfileRepository
    {
        /// <summary>
        /// The server-side function the contains-array queries call: does arr hold id (Guids compared as text,
        /// ignoring case)?
        /// </summary>
        private const string ArrayContainsIdName = "arrayContainsId";
        private const string ArrayContainsIdBody =
            "function arrayContainsId(arr, id) {\n" +
            "    if (!Array.isArray(arr)) return false;\n" +
            "    var wanted = String(id).toLowerCase();\n" +
            "    for (var i = 0; i < arr.length; i++) {\n" +
            "        if (String(arr[i]).toLowerCase() === wanted) return true;\n" +
            "    }\n" +
            "    return false;\n" +
            "}";

        private static readonly string[] SystemFields = { "_rid", "_self", "_etag", "_attachments", "_ts" };

        private readonly CosmosCollection profiles;
        private readonly CosmosCollection tags;

        public ProfileRepositoryCosmosDB(DocumentClient client, string databaseId)
        {
            profiles = new CosmosCollection(client, databaseId, "Profiles", LoadFunctions);
            tags = new CosmosCollection(client, databaseId, "TagCategories", LoadFunctions);
        }

        /// <summary>
        /// Creates, or replaces, the user-defined function of both collections.
        /// </summary>
        public void CreateOrReplaceStoredProcedures()
        {
            LoadFunctions(profiles);
            LoadFunctions(tags);
        }

        public IEnumerable<Profile> All()
        {
            return profiles.Query<Profile>("SELECT * FROM c").Select(WithoutSystemFields).ToList();
        }

        public void Add(Profile profile, string companyId)
        {
            profile.CompanyId = companyId;
            profiles.Create(profile);
        }

        public Profile Get(Guid id, string companyId)
        {
            return profiles.Query<Profile>("SELECT * FROM c WHERE c.id = @id AND c.CompanyId = @companyId",
                new SqlParameter("@id", id.ToString()), new SqlParameter("@companyId", companyId))
                .Select(WithoutSystemFields).FirstOrDefault();
        }

        public void Update(Profile profile, string companyId)
        {
            profile.CompanyId = companyId;
            profiles.Replace(profile.Id.ToString(), profile);
        }

        /// <summary>
        /// Deletes the company's profile and takes it off every tag category that lists it.
        /// </summary>
        public void Delete(Guid id, string companyId)
        {
            if (Get(id, companyId) == null)
                return;
            profiles.Delete(id.ToString());
            foreach (var tag in Listing<TagCategory>(tags, "Profiles", id, companyId))
            {
                tag.Profiles.RemoveAll(p => p == id);
                tags.Replace(tag.Id.ToString(), tag);
            }
        }

        public void AddTagCategory(TagCategory tag, string companyId)
        {
            tag.CompanyId = companyId;
            tags.Create(tag);
        }

        public TagCategory GetTagCategory(Guid id, string companyId)
        {
            return tags.Query<TagCategory>("SELECT * FROM c WHERE c.id = @id AND c.CompanyId = @companyId",
                new SqlParameter("@id", id.ToString()), new SqlParameter("@companyId", companyId)).FirstOrDefault();
        }

        public void UpdateTagCategory(TagCategory tag, string companyId)
        {
            tag.CompanyId = companyId;
            tags.Replace(tag.Id.ToString(), tag);
        }

        /// <summary>
        /// Deletes the company's tag category and takes it off every profile that lists it.
        /// </summary>
        public void DeleteTagCategory(Guid id, string companyId)
        {
            if (GetTagCategory(id, companyId) == null)
                return;
            tags.Delete(id.ToString());
            foreach (var profile in Listing<Profile>(profiles, "TagCategories", id, companyId))
            {
                profile.TagCategories.RemoveAll(t => t == id);
                profiles.Replace(profile.Id.ToString(), WithoutSystemFields(profile));
            }
        }

        /// <summary>
        /// Adds the tag category to the profile (and saves the profile) and the profile to the tag category.
        /// </summary>
        public void AssociateTagCategoryToProfile(Profile profile, Guid tagId, string companyId)
        {
            if (!profile.TagCategories.Contains(tagId))
                profile.TagCategories.Add(tagId);
            Update(profile, companyId);

            var tag = GetTagCategory(tagId, companyId);
            if (tag != null && !tag.Profiles.Contains(profile.Id))
            {
                tag.Profiles.Add(profile.Id);
                UpdateTagCategory(tag, companyId);
            }
        }

        /// <summary>
        /// Takes the tag category off the profile (and saves the profile) and the profile off the tag category.
        /// </summary>
        public void RemoveTagCategoryFromProfile(Profile profile, Guid tagId, string companyId)
        {
            profile.TagCategories.RemoveAll(t => t == tagId);
            Update(profile, companyId);

            var tag = GetTagCategory(tagId, companyId);
            if (tag != null && tag.Profiles.RemoveAll(p => p == profile.Id) > 0)
                UpdateTagCategory(tag, companyId);
        }

        /// <summary>
        /// The company's documents of the collection whose array field lists the id.
        /// </summary>
        private static List<T> Listing<T>(CosmosCollection collection, string arrayField, Guid id, string companyId)
        {
            return collection.Query<T>("SELECT * FROM c WHERE c.CompanyId = @companyId AND udf." + ArrayContainsIdName +
                "(c." + arrayField + ", @id)", new SqlParameter("@companyId", companyId), new SqlParameter("@id", id.ToString()));
        }

        private static void LoadFunctions(CosmosCollection collection)
        {
            collection.UpsertUserDefinedFunction(ArrayContainsIdName, ArrayContainsIdBody);
        }

        /// <summary>
        /// The profile without the Cosmos DB system properties, which its extension data would otherwise keep.
        /// </summary>
        private static Profile WithoutSystemFields(Profile profile)
        {
            if (profile.OtherFields != null)
            {
                foreach (var field in SystemFields)
                    profile.OtherFields.Remove(field);
            }
            return profile;
        }
    }
}
