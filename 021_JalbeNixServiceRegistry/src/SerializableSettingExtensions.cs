/*
 * Adds extension methods that let settings objects register and unregister themselves in the
 * shared service registry, look up the storage service and format their types. It also defines
 * plain data types for notification subscriptions and lane geometry. A setting goes through the
 * settings service only once that service reports itself initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace JalbeNix.ServiceRegistry
{
	public static class ISerializableSettingExtensions
	{

		/// <summary>
		/// Once the settings service is up, it takes the setting (loads its stored values and
		/// announces it); before that the setting goes straight into the registry.
		/// </summary>
		public static void Register( this ISettings me )
		{
			// A missing or uninitialized settings service fails this pattern match, so the setting
			// waits in the registry's list instead.
			if ( ServiceExtensions.Services[ServiceType.Settings] is ISettingsService { Initialized: true } settingsService )
				settingsService.Add( me );
			else
				ServiceExtensions.Settings.Add( me );
		}

		public static void UnRegister( this ISettings me )
		{
			ServiceExtensions.Settings.Remove( me );
		}

		public static IStorageService GetStorageService( this ISettings me )
		{
			return ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
		}

		public static string GetTypeString( this ISettings me )
		{
			// Types A and B give "[A;B]", and no types give "[]".
			return "[" + string.Join( ";", me.Types ) + "]";
		}
	}
	public class SubscriptionRequest
	{
		public string Url;
		public ConnectNotificationType[] NotificationTypes;
		[JsonIgnore]
		public ConnectNotificationType NotificationType
		{
			get
			{
				var val = ConnectNotificationType.None;
				// ORs every listed flag into one value, so an empty array yields None.
				foreach ( var item in NotificationTypes )
				{
					val |= item;
				}
				return val;
			}
			set
			{
				// Enum ToString renders combined flags as "A, B", so splitting on commas and
				// spaces gives each flag name to Enum.Parse.
				NotificationTypes = value.ToString()
					.Split( new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries )
					.Select( val => (ConnectNotificationType)Enum.Parse( typeof ( ConnectNotificationType ), val ) )
					.ToArray();
			}
		}
	}

	public class SubscriptionResponse
	{
		public string SubscriptionId;
	}
	public interface ILane
	{
		int Index { get; }
		int LeftCam { get; }
		int RightCam { get; }
		int WidthCam { get; }
		int LeftScreen { get; }
		int RightScreen { get; }
		int WidthScreen { get; }
		int UndistortedLeftCam { get; }
		int UndistortedRightCam { get; }
		int UndistortedWidthCam { get; }
		bool Enabled { get; set; }
		
	}

	public interface IWebLane : ILane
	{
		double LeftMM { get; }
		double RightMM { get; }
		double WidthMM { get; }
	}
}
