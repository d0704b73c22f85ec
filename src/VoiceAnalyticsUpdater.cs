/*
 * Schedules voice analytics work per data connection group. Profiles are grouped by their target
 * group, and each group's state blob from ProfileMetadata, which holds a bookmark and the last
 * command id, decides whether a new supporting-task request goes to the agent REST API. A group
 * whose last command is still pending within the timeout is skipped. A finished command advances
 * the bookmark, while a failed or timed-out one has its agent command row deleted before the
 * request is sent again from the old bookmark. The new command id and bookmark are then saved.
 */
using DataServiceConnection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TranscriptionDataProcessor.Models.Transcript;
using CydeTroWeb.Common;
using TranscriptionDataProcessor.Utilities;
using log4net;
using WebJob.VociProcessor;

namespace WebJob
{
    public class VoiceAnalyticsUpdater
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(VoiceAnalyticsUpdater));

        private readonly WebJobConfig Config;
        /// <summary>
        /// The key is the target data connection group id. This map is filled by
        /// ProcessVoiceAnalyticsProfiles and is not cleared within this class.
        /// </summary>
        private readonly Dictionary<long, List<Profile>> ProfilesByPlatform;

        public VoiceAnalyticsUpdater(WebJobConfig config)
        {
            Config = config;
            ProfilesByPlatform = new Dictionary<long, List<Profile>>();
        }

        /// <summary>
        /// With processDCGId at 0, every group that has profiles is processed; a nonzero value
        /// handles only that group.
        /// </summary>
        public void ProcessVoiceAnalyticsProfiles(long processDCGId = 0)
        {
            IEnumerable<Profile> profiles = Config.ProfileRepository.All();
            foreach (Profile profile in profiles)
            {
                // A group id of 0 means the profile targets no group.
                if (profile.TargetDataConnectionGroupId == 0)
                    continue; //Ignore profiles that aren't pointed at dcgs
                List<Profile> profilesList;
                if (ProfilesByPlatform.TryGetValue(profile.TargetDataConnectionGroupId, out profilesList))
                {
                    profilesList.Add(profile);
                }
                else
                {
                    List<Profile> newProfileList = new List<Profile> { profile };
                    ProfilesByPlatform.Add(profile.TargetDataConnectionGroupId, newProfileList);
                }
            }

            IEnumerable<long> dcgIds = ProfilesByPlatform.Keys.ToList();
            if (processDCGId != 0) dcgIds = new List<long> { processDCGId };
            foreach (long dcgId in dcgIds)
            {
                List<Profile> profilesForPlatform = ProfilesByPlatform[dcgId];
                logger.Info(String.Format("Processing Platform {0}", dcgId));
                // On a group's first run no state blob exists, so the metadata, the bookmark and
                // the command id are all null.
                JObject profileMetadata = ProfileMetadata.Get(Config.GetBlobStorage(), dcgId.ToString(), out _);
                string bookmark = (string)profileMetadata?["bookmark"];
                string commandId = (string)profileMetadata?["commandId"];
                if(!string.IsNullOrEmpty(commandId))
                {
                    // 900 seconds is fifteen minutes, the limit before a pending command counts as
                    // failed.
                    CommandData command = CheckCommandStatus(commandId, 900);
                    if (command == null)
                    {
                        // A null status means the command is still running. Skipping the group
                        // keeps at most one outstanding command for it.
                        continue;//timeout not reached
                    }
                    // On failure the old bookmark is kept, so the next request covers the same
                    // range again.
                    if (command.success)
                    {
                        bookmark = command.bookmark;
                    }
                    else
                        DeleteAgentCommand(commandId);
                }

                // The bookmark can be null here on a group's first run. The returned id replaces
                // the stored one below.
                commandId = Config.RestApi.SendRunSupportingTaskRequest(profilesForPlatform, dcgId, bookmark, VoiceAnalyticsUtilities.GetLookBackStart(null));

                // The first save for a group also records the ids of the profiles it serves.
                if (profileMetadata == null)
                {
                    IEnumerable<Guid> profileIds = profilesForPlatform.Select(p => p.Id);
                    profileMetadata = new JObject
                    {
                        { "profileIds",  new JArray(profileIds) },
                        { "commandId", commandId }
                    };
                }
                else
                    profileMetadata["commandId"] = commandId;

                // The bookmark is written back even when it is unchanged or null.
                profileMetadata["bookmark"] = bookmark;

                ProfileMetadata.Save(Config.GetBlobStorage(), dcgId.ToString(), profileMetadata);
            }
        }

        //If we can't find recordings, delete job/command to prevent any updates
        private void DeleteAgentCommand(string commandId)
        {
            ITableService tableService = Config.GetTableService();
            // Looks up the agent command row by PartitionKey and takes only the first match.
            AgentCommand command = tableService.AgentCommands.Where(x => x.PartitionKey == commandId)
                .FirstOrDefault();
            if (command == null) return;

            // A failed delete is only logged as a warning, so the caller still goes on to send a
            // new command.
            try
            {
                tableService.DeleteObject(command);
                tableService.SaveChanges();
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
            }
        }

        private CommandData CheckIfSupportingTaskInFlight(string commandId)
        {
            var blobStorage = Config.GetBlobStorage();
            if (blobStorage.GetBlobExists("agentdata", commandId))
            {
                using (MemoryStream m = new MemoryStream())
                {
                    //returns etag
                    blobStorage.GetBlob("agentdata", commandId, m);
                    m.Position = 0;
                    string blobContents = VociTranscriptProcessor.GetStringFromMemoryStream(m);
                    var data = JsonConvert.DeserializeObject<CommandData>(blobContents);
                    return data;
                }
            }
            return null;
        }

        private void DeleteCommandData(string commandId)
        {
            var blobStorage = Config.GetBlobStorage();
            if (blobStorage.GetBlobExists("agentdata", commandId))
            {
                blobStorage.DeleteBlob("agentdata", commandId);
            }
        }

        /// <summary>
        /// Carries a command outcome. success false with a null bookmark stands for both a failed
        /// command and one that timed out.
        /// </summary>
        private class CommandData
        {
            public bool success;
            public string bookmark;
        }

        /// <summary>
        /// The checks run in order: an explicit success field decides the result, then an agent
        /// that is offline means failure, then an elapsedTime over the timeout with lastPending
        /// present means failure. Anything else returns null. Example: elapsedTime 1000 with a
        /// timeout of 900 fails, while 300 returns null and the group is skipped this run.
        /// </summary>
        private CommandData CheckCommandStatus(string commandId, int timeoutSeconds)
        {
            JToken result = Config.RestApi.GetRequest("Commands/" + commandId);
            if (result != null)
            {
                if (result["success"] != null)
                {
                    return new CommandData()
                    {
                        success = (bool)result["success"],
                        bookmark = (string)result["bookmark"]
                    };
                }
                if (result["agentOnline"] != null)
                {
                    if (!(bool)result["agentOnline"])
                    {
                        return new CommandData()
                        {
                            success = false,
                            bookmark = null
                        };
                    }
                }
                if (result["elapsedTime"] != null && result["lastPending"] != null)
                {
                    if((double)result["elapsedTime"] > timeoutSeconds)
                    {
                        //timeout reached
                        return new CommandData()
                        {
                            success = false,
                            bookmark = null
                        };
                    }
                }
            }
            return null; //request still in progress
        }

    }

}
