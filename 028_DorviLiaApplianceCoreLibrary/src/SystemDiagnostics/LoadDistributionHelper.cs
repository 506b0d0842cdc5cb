using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Appliance.Core.Library.SystemDiagnostics.Appliancesstatusinfo;

namespace DorviLia.Appliance.Core.Library.SystemDiagnostics {
	public static class LoadDistributionHelper {
		/// <summary>
		/// Method for distributing work between servers based on their CPU use.
		/// All servers are added to a a "pot", where each server gets as many weighted spots in the pot as they have free cpu available.
		/// if 20% cpu use, they'll get 80 spots, 70% cpu use - they get 30 spots.
		/// Then a randomizer is used to randomize on which server will be used, where the likeliness of selecting a server is exactly the same as their 'spots in the pot'
		/// </summary>
		public static List<Endpoint> Distribute_withWeightedRoundRobin(ApplianceroleEnum roletype, List<ApplianceStatusItem> availableServers, double maxCpuLoad, int numberOfServersToSelect) {
			// Overload that matches services by the role's enum name, using the same
			// case-insensitive comparison as the string version.
			return Distribute_withWeightedRoundRobin(roletype.ToString(), availableServers, maxCpuLoad, numberOfServersToSelect);
		}

		/// <summary>
		/// Method for distributing work between servers based on their CPU use.
		/// All servers are added to a a "pot", where each server gets as many weighted spots in the pot as they have free cpu available.
		/// if 20% cpu use, they'll get 80 spots, 70% cpu use - they get 30 spots.
		/// Then a randomizer is used to randomize on which server will be used, where the likeliness of selecting a server is exactly the same as their 'spots in the pot'
		/// </summary>
		public static List<Endpoint> Distribute_withWeightedRoundRobin(string endpointtypename, List<ApplianceStatusItem> availableServers, double maxCpuLoad, int numberOfServersToSelect) {
			// An empty list comes back when there are no servers, when none qualify, or when
			// numberOfServersToSelect is zero or less.
			var endpointsToReturn = new List<Endpoint>();
			if (availableServers?.Count > 0) {
				// Servers come back least loaded first, so the template below is taken from the
				// least loaded qualifying server.
				var potentialServers = GetPotentialServers(endpointtypename, availableServers, maxCpuLoad);
				if (potentialServers.Count > 0) {
					// NOTE: there could be multiple instances of the service on the appliance, but we only include one in the selection template.
					var template = potentialServers.First().Services.Where(s => s.EndpointTypeName.Equals(endpointtypename, StringComparison.OrdinalIgnoreCase)).First();

					// 1) popul	ate the selection pot with the servers (and their respecitive "weighted limit")
					var selectionPot = new List<LoadBucketItem>();
					foreach (var server in potentialServers) {
						AddDistributionItemsForServerToTheSelectionpot(selectionPot, server, template);
					}

					// 2) then randomly select from the pot untill enough endpoints are created
					var randomizer = new Random();
					// Picks are made with replacement, so one server can fill several or all of
					// the requested slots.
					while (endpointsToReturn.Count < numberOfServersToSelect) {
						var selectionIndex = randomizer.Next(0, selectionPot.Count);
						var selectedItem = selectionPot[selectionIndex];

						// 3) then create an endpoint from the template, but replace port and IP with the server ones.
						endpointsToReturn.Add(new Endpoint() {
							Endpointtypename = endpointtypename,
							EndpointId = template.EndpointId,
							IpAddress = selectedItem.Server.IpAddress,
							Portnumber = template.Portnumber ?? -1,
							MacAddress_of_appliance = selectedItem.Server.MacAddress
						});
					}
				}
			}

			return endpointsToReturn;
		}

		/// <summary>
		/// Hands out qualifying servers in turn, starting with the least loaded one. When more are
		/// requested than there are servers, it wraps and repeats them.
		/// </summary>
		public static List<Endpoint> Distribute_withRoundRobin(string endpointtypename, List<ApplianceStatusItem> availableServers, double maxCpuLoad, int numberOfServersToSelect) {
			var endpointsToReturn = new List<Endpoint>();
			if (availableServers?.Count > 0) {
				var potentialServers = GetPotentialServers(endpointtypename, availableServers, maxCpuLoad);
				if (potentialServers.Count > 0) {
					// NOTE: there could be multiple instances of the service on the appliance, but we only include one in the selection template.
					var template = potentialServers.First().Services.Where(s => s.EndpointTypeName == endpointtypename).First();

					var currentPotentialServerIndex = 0;
					while (endpointsToReturn.Count < numberOfServersToSelect) {
						endpointsToReturn.Add(new Endpoint() {
							Endpointtypename = endpointtypename,
							EndpointId = template.EndpointId,
							IpAddress = potentialServers[currentPotentialServerIndex].IpAddress,
							Portnumber = template.Portnumber ?? -1,
							MacAddress_of_appliance = potentialServers[currentPotentialServerIndex].MacAddress
						});

						// A server with several matching services appears once per service in the
						// list, so it gets that many consecutive turns.
						currentPotentialServerIndex++;
						if (currentPotentialServerIndex >= potentialServers.Count) {
							currentPotentialServerIndex = 0;
						}
					}
				}
			}

			return endpointsToReturn;
		}




		/// <summary>
		/// One entry per qualifying service, so a server with two live matching services is listed
		/// twice. A server counts only if its last known CPU is at or below maxCpuLoad.
		/// </summary>
		private static List<ApplianceStatusItem> GetPotentialServers(string endpointtypename, List<ApplianceStatusItem> availableServers, double maxCpuLoad) {
			return availableServers
				.SelectMany(server => server.Services, (server, service) => new { server, service })
				.Where(a => a.server != null && a.service != null && a.service.EndpointIsAlive && a.service.EndpointTypeName.Equals(endpointtypename, StringComparison.OrdinalIgnoreCase) && a.service.Portnumber.HasValue && a.server.Performancestatus_lastKnown.Cpu_usagePercent <= maxCpuLoad)
				.OrderBy(a => a.server.Performancestatus_lastKnown.Cpu_usagePercent)
				.Select(a => a.server)
				.ToList();
		}

		/// <summary>
		/// Gives each server a weight of its rounded free CPU. At 29.6% CPU it gets
		/// Math.Round(70.4), which is 70 spots.
		/// </summary>
		private static void AddDistributionItemsForServerToTheSelectionpot(List<LoadBucketItem> selectionPot, ApplianceStatusItem server, ServiceItem service) {
			// Notes: cpu use is percent, so when it's 70% (it's never 0), the following will add 30 items to the selectionpot of which this server will be pickable.
			var spotsInThePot = Convert.ToInt32(Math.Round(100 - server.Performancestatus_lastKnown.Cpu_usagePercent));
			// SelectionIndex numbers the spots from 1 upward across the whole pot. Picking uses
			// list position, not this number.
			var startIndex = selectionPot.Count() + 1;

			for (int i = startIndex; i < startIndex + spotsInThePot; i++) {
				selectionPot.Add(new LoadBucketItem(server, service, i));
			}
		}

		[DebuggerDisplay("{Service.EndpointId} ({Server.MacAddress}) - {Server.Performancestatus_lastKnown.Cpu_usagePercent}")]
		private class LoadBucketItem {
			public LoadBucketItem(ApplianceStatusItem server, ServiceItem service, int selectionIndex) {
				Server = server;
				Service = service;
				SelectionIndex = selectionIndex;
			}

			public ApplianceStatusItem Server {get;private set;}
			public ServiceItem Service {get;set;}

			public int SelectionIndex {get;private set;}
		}

		public class Endpoint {
			public String Endpointtypename {get;set;}
			public string IpAddress { get; set; }

			public int Portnumber { get; set; }

			/// <summary>
			/// This field should keep the original endpoint type GUID. The actual template should probably be fethed by it's typename.
			/// </summary>
			public string EndpointId { get; set; }

			/// <summary>
			/// This is just for troubleshooting. We wont need it for load distribution to work.
			/// </summary>
			public string MacAddress_of_appliance { get; set; }
		}
	}

}
