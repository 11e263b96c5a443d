/*
 * Finds the default gateway from the machine's network interfaces, either as an IPAddress or as a
 * readable status message. Both methods swallow any exception: the first returns null and the
 * second returns the last message it set.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace BravoTro.MigrationAssistant.Helpers
{
	public class NetworkHelper
	{
		public static IPAddress GetDefaultGateway()
		{
			IPAddress result = null;
			try
			{
				// Only the first interface that is up and has a gateway is used; if none is
				// found, the null dereference is caught and null is returned.
				result = NetworkInterface.GetAllNetworkInterfaces().Where(delegate(NetworkInterface o)
				{
					// Interfaces are checked in the order the platform lists them, so with several
					// gateways the first listed one wins.
					return o.OperationalStatus == OperationalStatus.Up && o.GetIPProperties().GatewayAddresses.Count > 0;
				}).FirstOrDefault<NetworkInterface>().GetIPProperties().GatewayAddresses.FirstOrDefault<GatewayIPAddressInformation>()
					.Address;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public static string GetDefaultGatewayAsString()
		{
			// This text is returned only if listing the interfaces throws, because the outer catch
			// keeps the current result.
			string result = "Gateway could not be determined";
			try
			{
				System.Collections.Generic.List<NetworkInterface> list = NetworkInterface.GetAllNetworkInterfaces().ToList<NetworkInterface>();
				if (list != null && list.Count<NetworkInterface>() > 0)
				{
					// The query is deferred, so Count and foreach each run the filter over the
					// list again.
					System.Collections.Generic.IEnumerable<NetworkInterface> activeInterfaces = from o in list
					where o.OperationalStatus == OperationalStatus.Up
					select o;
					if (activeInterfaces.Count<NetworkInterface>() > 0)
					{
						result = string.Format("{0} network interfaces", activeInterfaces.Count<NetworkInterface>());
						foreach (NetworkInterface current in activeInterfaces)
						{
							// Each pass overwrites result, so it describes the last interface
							// tried unless break ends the loop. Example: with two active
							// interfaces where only the second has a gateway, the result names the
							// second. If reading an interface throws, its text stays and the loop
							// continues.
							result = string.Format("Active Interface: {0}", current.Name);
							try
							{
								GatewayIPAddressInformation gatewayIPAddressInformation = current.GetIPProperties().GatewayAddresses.FirstOrDefault<GatewayIPAddressInformation>();
								if (gatewayIPAddressInformation != null)
								{
									IPAddress address = gatewayIPAddressInformation.Address;
									result = string.Format("Default gateway on {0} is {1}", current.Name, address);
									break;
								}
								result = string.Format("Interface {0} has no default gateway", current.Name);
							}
							catch (Exception)
							{
							}
						}
					}
					else
					{
						result = "No active interfaces found";
					}
				}
				else
				{
					result = "No network interfaces found";
				}
			}
			catch (Exception)
			{
			}
			return result;
		}
	}
}
