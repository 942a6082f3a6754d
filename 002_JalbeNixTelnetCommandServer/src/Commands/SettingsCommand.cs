/*
 * Handles the telnet settings command, which lists, reads, writes and watches the public
 * properties of settings objects held by the service registry, reaching them through reflection.
 * Execute first calls CanReallyExecute to parse the arguments with COMMAND_REGEX and check the
 * subcommand against the target property, then dispatches to Set, Get, Subscribe, Unsubscribe or
 * GetSettingsList. Text is turned into values by ObjectFromString using type converters, and
 * values are turned back into text by ObjectToString. Subscriptions are kept per SettingsType in
 * m_Subscriptions. One PropertyChanged handler is attached to a settings instance when its first
 * subscriber arrives and detached when the last one leaves, and OnPropertyChanged pushes changed
 * values to connected clients.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.TelnetCommandServer.Commands
{
    public class SettingsCommand : Command
    {
        /// <summary>
        /// The same delegate instance is kept so that RemoveEventHandler in Unsubscribe detaches
        /// exactly the handler that Subscribe attached.
        /// </summary>
        private Delegate m_PropertyChangedDelegate;
        private const string COMMAND = "settings";
        /// <summary>
        /// The first alternative parses "set Foo.Bar 42" into subcommand set, settingstype Foo,
        /// property Bar and value 42, and the value takes the rest of the line including inner
        /// spaces. The second alternative accepts "list" or "list Foo", which has no property part.
        /// </summary>
        private static readonly Regex COMMAND_REGEX = new Regex(@"^(?<subcommand>\w+)\W+(?<settingstype>\w+)\.(?<property>\w+)\s*(?<value>.*?)$|^(?<subcommand>\w+)\W*(?<settingstype>\w*)$");
        /// <summary>
        /// Each SettingsType maps to (property name, client) pairs, and Contains and Remove compare
        /// both parts of a pair, so one client can watch several properties of the same type.
        /// </summary>
        private Dictionary<SettingsType, List<(string, ICommandClient)>> m_Subscriptions = new Dictionary<SettingsType, List<(string, ICommandClient)>>();

        public SettingsCommand() : base(COMMAND, COMMAND_REGEX, true)
        {
            // The target method is bound by its name, so renaming OnPropertyChanged makes the
            // constructor throw.
            m_PropertyChangedDelegate = Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), this, "OnPropertyChanged");
        }

        /// <summary>
        /// Returns true only when the arguments form a usable request, and fills the out values
        /// that Execute passes on to the handler methods.
        /// </summary>
        public bool CanReallyExecute(string command, string args, out string subcommand, out SettingsType settingsType, out string propertyName, out object value)
        {
            var match = COMMAND_REGEX.Match(args);
            // Only the subcommand is lower-cased, while the settings type is parsed
            // case-sensitively by Enum.TryParse, which also accepts a numeric enum value.
            subcommand = match.Groups["subcommand"].Value.ToLower();
            // Every out parameter has to be assigned on every return path, so they are all given
            // defaults before validation.
            settingsType = default;
            value = null;
            propertyName = null;

            if (match.Success)
            {
                // An empty or unknown type name fails to parse and goes to the else branch, where
                // only a bare list is accepted.
                if (Enum.TryParse(match.Groups["settingstype"].Value, out settingsType))
                {
                    var settingsInstance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
                    if (settingsInstance != null)
                    {
                        propertyName = match.Groups["property"].Value;

                        var property = settingsInstance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

                        // For "list Foo" the property group is empty, GetProperty finds nothing,
                        // and control goes past the switch to return true.
                        if (property != null)
                        {
                            switch (subcommand)
                            {
                                case "set":
                                    if (property.GetSetMethod() == null)
                                    {
                                        return false;
                                    }

                                    // Set needs a value that is not blank. It is converted here,
                                    // during validation, so a converter exception reaches the
                                    // catch in Execute, which returns the message followed by the
                                    // help text.
                                    if (String.IsNullOrWhiteSpace(match.Groups["value"].Value))
                                    {
                                        return false;
                                    }
                                    else
                                    {
                                        value = ObjectFromString(property.PropertyType, match.Groups["value"].Value);
                                    }

                                    break;

                                case "get":
                                    if (property.GetGetMethod() == null)
                                    {
                                        return false;
                                    }
                                    break;

                                case "unsubscribe":
                                case "subscribe":

                                    // Subscribing needs a readable property, because
                                    // OnPropertyChanged reads the new value, and it needs a
                                    // PropertyChanged event on the instance's runtime type to
                                    // attach to.
                                    if (property.GetGetMethod() == null)
                                    {
                                        return false;
                                    }

                                    if (settingsInstance.GetType().GetEvent("PropertyChanged") == null)
                                    {
                                        return false;
                                    }

                                    break;

                                case "list":
                                    break;

                                default:
                                    return false;
                            }
                        }
                    
                        return true;
                    }
                }
                else
                {
                    // allow calls that do not refer to an actual settings type ('list')
                    switch (subcommand)
                    {
                        case "list":
                            return true;
                        default:
                            return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// After writing, the value is read back through Get, so the reply shows what the property
        /// now returns. Exceptions from the setter are reported as text instead of being thrown.
        /// </summary>
        public string Set(SettingsType settingsType, string property, object value)
        {
            var settingsInstance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
            var prop = settingsInstance.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);

            try
            {
                prop.SetValue(settingsInstance, value);
                return Get(settingsType, property);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        public string Get(SettingsType settingsType, string property)
        {
            var settingsInstance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
            var prop = settingsInstance.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            var value = prop.GetValue(settingsInstance);

            return "result: " + ObjectToString(value);
        }

        /// <summary>
        /// Arrays are formatted element by element through recursion, so an int array of 1 and 2
        /// becomes "{ 1, 2 }", while other values use their default string form.
        /// </summary>
        private string ObjectToString(object value)
        {
            if (value.GetType().IsArray)
            {
                var l = new List<string>();
                Array array = value as Array;
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array.GetValue(i);
                    l.Add(ObjectToString(item));
                }

                return "{ " + String.Join(", ", l) + " }";
            }
            else
            {
                return String.Format("{0}", value);
            }
        }

        /// <summary>
        /// Turns command text into a value of the property's type. For arrays, "{1, 2, 3}" loses
        /// its braces, is split on commas, and each trimmed piece is converted with the element
        /// type's converter into a new array of length 3. Elements cannot contain commas.
        /// </summary>
        private object ObjectFromString(Type propType, string text)
        {
            if (propType.IsArray)
            {
                text = text.Trim().Trim('{', '}').Trim(); // remove leading and terminating brackets
                var elementType = propType.GetElementType();

                if (elementType.IsArray)
                {
                    // Only one level of array is supported, and nested arrays are rejected with an
                    // exception.
                    throw new ArgumentException("Nested arrays are not yet supported. Please implement :-)");
                }
                else
                {
                    string[] substrings = text.Split(',').Select(x => x.Trim()).ToArray();
                    var arr = Array.CreateInstance(elementType, substrings.Length);

                    var typeConverter = System.ComponentModel.TypeDescriptor.GetConverter(elementType);

                    for (int i = 0; i < substrings.Length; i++)
                    {
                        var value = typeConverter.ConvertFrom(substrings[i]);
                        arr.SetValue(value, i);
                    }

                    return arr;
                }
            }
            else
            {
                var typeConverter = TypeDescriptor.GetConverter(propType);
                return typeConverter.ConvertFrom(text);
            }
        }

        public string Subscribe(ICommandClient cli, SettingsType settingsType, string property)
        {
            var settingsInstance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
            var PropertyChangedEvent = settingsInstance.GetType().GetEvent("PropertyChanged");
            if (PropertyChangedEvent == null)
            {
                return string.Format("result: {0}", false);
            }

            // A pair that is already subscribed is rejected with false instead of being added
            // twice.
            if (m_Subscriptions.ContainsKey(settingsType))
            {
                if (m_Subscriptions[settingsType].Contains((property, cli)))
                {
                    return string.Format("result: {0}", false);
                }
            }
            else
            {
                // The handler is attached only when the type gets its first entry, so an instance
                // never receives the same handler twice.
                m_Subscriptions.Add(settingsType, new List<(string, ICommandClient)>());
                PropertyChangedEvent.AddEventHandler(settingsInstance, m_PropertyChangedDelegate);
            }

            var settingsTypeSubscriptions = m_Subscriptions[settingsType];
            settingsTypeSubscriptions.Add((property, cli));

            return string.Format("result: {0}", true);
        }

        public string Unsubscribe(ICommandClient cli, SettingsType settingsType, string property)
        {
            var settingsInstance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
            var PropertyChangedEvent = settingsInstance.GetType().GetEvent("PropertyChanged");

            if (m_Subscriptions.ContainsKey(settingsType))
            {
                if (m_Subscriptions[settingsType].Contains((property, cli)))
                {
                    var settingsTypeSubscriptions = m_Subscriptions[settingsType];
                    settingsTypeSubscriptions.Remove((property, cli));

                    // Removing the last pair also removes the dictionary key and detaches the
                    // handler, which keeps attachment in step with whether the key is present.
                    if (settingsTypeSubscriptions.Count == 0)
                    {
                        m_Subscriptions.Remove(settingsType);
                        PropertyChangedEvent.RemoveEventHandler(settingsInstance, m_PropertyChangedDelegate);
                    }

                    return string.Format("result: {0}", true);
                }
            }

            return string.Format("result: {0}", false);
        }

        public string GetSettingsList(SettingsType settingsType)
        {
            string result;

            // None lists every initialized settings instance by class name together with the
            // SettingsTypes it serves, and any other type lists that instance's public property
            // names.
            if (settingsType == SettingsType.None)
            {
                // This is not a list of the possible SettingsType 'enumeration' but of the actual settings.
                // Where one setting can have different SettingsTypes , we adapt this below
                var names = new List<string>();
                // The instance with the longest class name wins, and ties go to the later one.
                // With names Ab and Abcd, Ab gets two padding spaces so that the braces line up.
                var longestName = (ServiceExtensions.Settings.InitializedSettings.Aggregate((ISettings)null, (max, cur) => max != null && max.GetType().Name.Length > cur.GetType().Name.Length ? max : cur)).GetType().Name;

                foreach (var s in ServiceExtensions.Settings.InitializedSettings)
                {
                    var name = s.GetType().Name;
                    names.Add(name + ": " + new String(' ', longestName.Length - name.Length) + "{" + String.Join(", ", s.Types) + "}");
                }
                // Lines are sorted after padding, which here orders them by class name.
                result = String.Join(Environment.NewLine, names.OrderBy(x => x));
            }
            else
            {
                var instance = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[settingsType];
                var names = instance.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name);
                result = "result: {" + String.Join(", ", names) + "}";
            }

            return result;
        }

        /// <summary>
        /// Any exception from parsing, conversion or reflection is turned into its message followed
        /// by the usage text, so the command never throws to its caller.
        /// </summary>
        public override string Execute(ICommandClient cli, string command, string args)
        {
            try
            {
                if (!CanReallyExecute(command, args, out string subcommand, out SettingsType settingsType, out string propertyName, out object value))
                {
                    return GetHelp();
                }

                switch (subcommand)
                {
                    case "set":
                        return Set(settingsType, propertyName, value);
                    case "get":
                        return Get(settingsType, propertyName);
                    case "unsubscribe":
                        return Unsubscribe(cli, settingsType, propertyName);
                    case "subscribe":
                        return Subscribe(cli, settingsType, propertyName);
                    case "list":
                        return GetSettingsList(settingsType);
                    default:
                        return GetHelp();
                }
            }
            catch (Exception ex)
            {
                return ex.Message + Environment.NewLine + GetHelp(); }
        }

        /// <summary>
        /// One settings instance can serve several SettingsTypes, so subscribers of each of its
        /// types are notified, and each message is prefixed with that type, as in "Foo.Bar: 42".
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is ISettings setting)
            {
                foreach (var type in setting.Types)
                {
                    if (m_Subscriptions.ContainsKey(type))
                    {
                        // The matching subscribers are copied with ToList because Unsubscribe
                        // below removes entries from the same list, which would break an
                        // enumeration that is still running.
                        var subscribers = m_Subscriptions[type].Where(sub => sub.Item1 == e.PropertyName).Select(sub => sub.Item2).ToList();
                        PropertyInfo property = sender.GetType().GetProperty(e.PropertyName, BindingFlags.Instance | BindingFlags.Public);
                        object value = property.GetValue(sender);

                        foreach (var sub in subscribers)
                        {
                            if (sub.IsConnected)
                            {
                                var result = string.Format("{0}.{1}: {2}\r\n", type, e.PropertyName, value);
                                sub.Send(result);
                            }
                            else
                            {
                                // Clients that have disconnected are removed only when a watched
                                // property next changes, and this can detach the handler once no
                                // subscribers remain.
                                Unsubscribe(sub, type, e.PropertyName);
                            }
                        }
                    }
                }
            }
        }

        public override string GetHelp()
        {
            return "Usage: settings (list [<SettingsType>] | (get | subscribe | unsubscribe) <SettingsType>.<Property> | " +
                                   "set <SettingsType>.<Property> <value>) # read/write settings, subscribe to changes or list existing settings.";
        }
    }
}
