/*
 * Extension helpers over the Security Center SDK for paged downloads of entity GUIDs, finding or
 * creating a named custom event, and raising it. Both prefetch methods run the same loop:
 * configure one configuration query, then await it page by page via Task.Factory.FromAsync,
 * collecting each row's Guid column. CreateUpdateCustomEventAsync yields the numeric id that
 * TriggerCustomEvent later raises.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows;

namespace SDKHelper
{
    public static class SDKExtensions
    {
        public static async Task<List<Guid>> PreFetchEntitiesAsync(this IReportManager reportManager, EntityTypeCollection entityTypes,
            List<Guid> entityFilter = null)
        {
            List<Guid> lstEntities = new List<Guid>();
            const int pageSize = 10000;
            EntityConfigurationQuery entityQuery = reportManager.CreateReportQuery(ReportType.Configuration) as EntityConfigurationQuery;
            entityQuery.EntityTypeFilter.AddRange(entityTypes);
            entityQuery.DownloadAllRelatedData = true;
            entityQuery.StrictResults = false;
            entityQuery.Page = 1;
            entityQuery.PageSize = pageSize;
            // Each supplied Guid is added to EntityGuids before the first page is requested; null
            // adds none.
            entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));
            bool hitLimit = false;
            while (!hitLimit)
            {
                // One query object serves every page; only Page changes between requests, so all
                // filters set above apply to each.
                QueryCompletedEventArgs result = await Task.Factory.FromAsync(entityQuery.BeginQuery(null, null), entityQuery.EndQuery);
                int count = result.Data.Rows.Count;
                // Paging stops once a page returns at most pageSize rows. Example: 10,001 rows
                // copies the first 10,000 and requests page 2; exactly 10,000 rows copies all of
                // them and ends the loop.
                hitLimit = count <= pageSize;

                int rowCount = hitLimit ? count : pageSize;

                for (int i = 0; i < rowCount; ++i)
                {
                    Guid guid = (Guid)result.Data.Rows[i]["Guid"];
                    lstEntities.Add(guid);
                }
                ++entityQuery.Page;
            }
            return lstEntities;
        }

        public static async Task<List<Guid>> PreFetchCustomEntitiesAsync(this IReportManager reportManager, Guid customEntityType,
            List<Guid> entityFilter = null)
        {
            List<Guid> lstEntities = new List<Guid>();
            const int pageSize = 10000;
            EntityConfigurationQuery entityQuery = reportManager.CreateReportQuery(ReportType.Configuration) as EntityConfigurationQuery;
            entityQuery.EntityTypeFilter.Add(EntityType.CustomEntity);
            entityQuery.DownloadAllRelatedData = true;
            // Unlike PreFetchEntitiesAsync, StrictResults is true here, and the query is narrowed
            // to the one custom entity type added below.
            entityQuery.StrictResults = true;
            entityQuery.Page = 1;
            entityQuery.PageSize = pageSize;
            entityQuery.CustomEntityTypes.Add(customEntityType);
            entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));
            bool hitLimit = false;
            while (!hitLimit)
            {
                QueryCompletedEventArgs result = await Task.Factory.FromAsync(entityQuery.BeginQuery(null, null), entityQuery.EndQuery);
                int count = result.Data.Rows.Count;
                hitLimit = count <= pageSize;

                int rowCount = hitLimit ? count : pageSize;

                for (int i = 0; i < rowCount; ++i)
                {
                    Guid guid = (Guid)result.Data.Rows[i]["Guid"];
                    lstEntities.Add(guid);
                }
                ++entityQuery.Page;
            }
            return lstEntities;
        }

        public static SystemConfiguration GetSystemConfig(this IEngine engine)
        {
            // The as-cast gives null rather than throwing when the entity returned is not a
            // SystemConfiguration.
            return engine.GetEntity(SdkGuids.SystemConfiguration) as SystemConfiguration;
        }

        public static async Task<int> CreateUpdateCustomEventAsync(this SystemConfiguration sysConfig, string ceName, EntityType type)
        {
            ICustomEventService ceService = sysConfig.CustomEventService;

            //Try to find the custom event. If it exists, simply get it, else, create it
            foreach (CustomEvent customEvent in ceService.CustomEvents)
            {
                // Exact, case-sensitive name match; an existing event's id is returned unchanged,
                // even if its entity type differs from type.
                if (customEvent.Name == ceName)
                {
                    return customEvent.Id;
                }
            }

            ICustomEventBuilder ceBuilder = ceService.CreateCustomEventBuilder();
            ceBuilder.SetName(ceName);
            ceBuilder.SetEntityType(type);
            // Reached only when no event has this name; the id comes from the first element
            // AddAsync returns.
            CustomEvent[] customEventResult = await ceService.AddAsync(ceBuilder.Build());

            return customEventResult[0].Id;
        }

        public static void TriggerCustomEvent(this ActionManager actionManager, Guid entityGuid, int eventID, string eventMessage)
        {
            var customEvent = actionManager.BuildEvent(Genetec.Sdk.EventType.CustomEvent, entityGuid) as Genetec.Sdk.Events.CustomEventInstance;

            // Wraps the caller's integer id, such as one from CreateUpdateCustomEventAsync, so the
            // raised instance names that event.
            customEvent.Id = new CustomEventId(eventID);
            customEvent.Message = eventMessage;
            actionManager.RaiseEvent(customEvent);
        }
    }
}
