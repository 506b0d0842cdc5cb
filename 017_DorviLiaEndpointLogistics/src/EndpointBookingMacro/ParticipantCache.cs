/*
 * Keeps an in-memory list of people and rooms that endpoints can search when picking participants.
 * SyncCache loads every user from Graph and turns each enabled configured room into a participant,
 * using the room name as first name. It then swaps in one combined list under a lock.
 * SearchForParticipants copies that list under the same lock and matches names by case-insensitive
 * prefix outside it, so searches never see a half-built list.
 */
using Microsoft.Extensions.Configuration;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.Graph;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Graph;

namespace DorviLia.EndpointLogistics.EndpointBookingMacro
{
    public class ParticipantCache
    {
        private readonly ILogger<ParticipantCache> _logger;
        private IGraphCalendarAPI _graphClient;
        private ConfigModel _config;
        /// <summary>
        /// Replaced by a newly filled list under _cacheLock rather than edited in place; readers
        /// work on a copy taken under the same lock.
        /// </summary>
        private List<ParticipantModel> _fullParticipantList = new List<ParticipantModel>();

        private List<ParticipantModel> _userList = new List<ParticipantModel>();
        private List<ParticipantModel> _roomsAsParticipants = new List<ParticipantModel>();
        private object _cacheLock = new object();

        public ParticipantCache(
                    ILogger<ParticipantCache> logger, 
                    IGraphCalendarAPI graphClient,
                    ConfigModel config)
        {
            _logger = logger;
            _graphClient = graphClient;
            _config = config;
        }

        public async Task SyncCache()
        {
            _logger.JalviviaInformation($"Getting users from graph and storing in cache");

            // Without booking credentials, the sync ends here and the previously cached lists stay
            // as they were.
            if (_config.BookingGraphCredentials == null)
            {
                _logger.JalviviaWarning($"Missing graph credentials");
                return;
            }

            var userList = await _graphClient.GetAllUsers();
            _userList = userList.Select(x => new ParticipantModel()
            {
                Email = x.Mail,
                FirstName = x.GivenName,
                LastName = x.Surname
            }).ToList();

            // Both source lists are rebuilt before the combined list is published, so the
            // published list holds users and rooms from the same sync.
            RoomsToParticipants();
            SetFullparticipantList();
        }

        private void RoomsToParticipants()
        {
            _roomsAsParticipants = _config.Rooms.Where(room => room.Enabled).Select
                    (
                        room => new ParticipantModel()
                        {
                            Email = room.Address,
                            FirstName = room.Name
                        }
                    ).ToList();
        }

        private void SetFullparticipantList()
        {
            lock (_cacheLock)
            {
                _fullParticipantList = new List<ParticipantModel>();
                _fullParticipantList.AddRange(_userList);
                _fullParticipantList.AddRange(_roomsAsParticipants);
            }
        }

        /// <summary>
        /// An empty search returns every entry with an email and at least one name part. A search
        /// containing a space matches only entries with both names, where "first last" lowercased
        /// starts with the search; first-name or last-name matches alone are then dropped. Any
        /// other search returns entries whose first name or last name starts with it. Union keeps
        /// an entry matched on both names only once.
        /// </summary>
        public List<ParticipantModel> SearchForParticipants(string searchString)
        {
            List<ParticipantModel> participants;
            lock (_cacheLock)
            {
                participants = _fullParticipantList.ToList();
            }


			if (string.IsNullOrEmpty(searchString))
			{
				return participants
							.Where(x => !string.IsNullOrEmpty(x.FirstName) || !string.IsNullOrEmpty(x.LastName))
							.Where(x => !string.IsNullOrEmpty(x.Email))
							.ToList();
			}

            var firstName = participants.Where(x => !string.IsNullOrEmpty(x.FirstName))
                                            .Where(y => y.FirstName.ToLower().StartsWith(searchString.ToLower()))
                                            .ToList();
            var lastName = participants.Where(x => !string.IsNullOrEmpty(x.LastName))
                                            .Where(y => y.LastName.ToLower().StartsWith(searchString.ToLower()))
                                            .ToList();

			if (searchString.Contains(' '))
			{
				var fullName = participants.Where(x => !string.IsNullOrEmpty(x.FirstName) && !string.IsNullOrEmpty(x.LastName))
												.Where(y => (y.FirstName + ' ' + y.LastName).ToLower().StartsWith(searchString.ToLower()))
												.ToList();

                return fullName;
			}

            return firstName.Union(lastName).ToList();
		}
    }
}
