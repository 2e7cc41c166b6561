/*
 * Keeps one DorraTorItemService per availability group in a concurrent map keyed by AgName and
 * routes each request to it. Every item service is built with the shared ISQLQuery, configuration
 * root and logger given to this class. Lifecycle calls look the service up by item.AgName and
 * forward the item. An unknown name returns null rather than throwing, and removal stops the
 * service with its own stored item.
 */
using DorraTorApi.Interfaces;
using DorraTorApi.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DorraTor.Interfaces;
using DorraTor.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DorraTorApi.Services
{
    public class DorraTorService : IDorraTorService
    {
        /// <summary>
        /// Keyed by AgName. A null key makes these dictionary calls throw ArgumentNullException.
        /// </summary>
        private ConcurrentDictionary<string, DorraTorItemService> dorraTorServices;
        private ISQLQuery sqlQuery;
        private IConfigurationRoot rootConfigure;
        private readonly ILogger logger;

        public DorraTorService(ISQLQuery sqlQuery, IConfigurationRoot rootConfigure, ILogger logger)
        {
            this.dorraTorServices = new ConcurrentDictionary<string, DorraTorItemService>();
            this.sqlQuery = sqlQuery;
            this.rootConfigure = rootConfigure;
            this.logger = logger;
        }
        /// <summary>
        /// Returns a new list built by enumerating the map, so later adds or removes do not change
        /// it. Its order follows the dictionary, not insertion.
        /// </summary>
        public IEnumerable<DorraTorItem> GetAll()
        {
            var localList = new List<DorraTorItem>();
            foreach (var dorraTor in dorraTorServices.Values)
            {
                localList.Add(dorraTor.Item);
            }
            return localList;
        }

        /// <summary>
        /// Explicit interface member, callable only through IDorraTorService. It stops each service
        /// with its own stored item before emptying the map.
        /// </summary>
        void IDorraTorService.DeleteAll()
        {

            logger.LogInformation("DorraTorService::DeleteAll invoked");
            foreach (DorraTorItemService dorraTor in dorraTorServices.Values)
            {
                dorraTor.Stop(dorraTor.Item);
            }
            dorraTorServices.Clear();
        }

        /// <summary>
        /// Returns null when no service is registered under the name.
        /// </summary>
        public DorraTorItem? GetById(string agName)
        {
            if (dorraTorServices.TryGetValue(agName, out var dorraTor))
            {
                return dorraTor.Item;
            }
            return null;
        }


        /// <summary>
        /// A duplicate AgName returns false and keeps the existing service. The new
        /// DorraTorItemService is still constructed before TryAdd and is then discarded.
        /// </summary>
        public bool Add(DorraTorItem item)
        {
            return dorraTorServices.TryAdd(item.AgName, new DorraTorItemService(item, sqlQuery, rootConfigure, logger));
        }

        public bool Delete(string agName)
        {
            // Removing first means no lookup can reach the service while it is being stopped. The
            // stop uses the stored item, not one supplied by the caller.
            if (!dorraTorServices.TryRemove(agName, out var dorraTor))
            {
                return false;
            }
            dorraTor.Stop(dorraTor.Item);
            return true;
        }

        /// <summary>
        /// The lookup uses the passed item's AgName, but the passed item, not the stored one, is
        /// forwarded. Null means no service is registered under that name.
        /// </summary>
        public DorraTorReturn? Start(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.Start(item);
        }

        public DorraTorReturn? Stop(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.Stop(item);
        }


        /// <summary>
        /// Uses the same lookup-and-forward pattern as Start, and returns the item service's result
        /// unchanged.
        /// </summary>
        public DorraTorReturn? Promote(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.Promote(item);
        }

        public DorraTorReturn? Demote(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.Demote(item);
        }

        public DorraTorReturn? Monitor(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.Monitor(item);
        }
        /// <summary>
        /// The Pre/Post hooks below follow the same pattern, returning null only for an
        /// unregistered name.
        /// </summary>
        public DorraTorReturn? PreStart(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.PreStart(item);
        }
        public DorraTorReturn? PostStop(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.PostStop(item);
        }
        public DorraTorReturn? PrePromote(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.PrePromote(item);
        }
        public DorraTorReturn? PostPromote(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.PostPromote(item);
        }
        public DorraTorReturn? PreDemote(DorraTorItem item)
        {
            if (!dorraTorServices.TryGetValue(item.AgName, out DorraTorItemService? dorraTor))
            {
                return null;
            }
            return dorraTor.PreDemote(item);
        }
    }
}
