/*
 * Gives each type T one shared instance, created by reflection through T's parameterless
 * non-public constructor, so that ArchiveSettingsOld and DahuaAlarmService can keep their
 * constructors private.
 */
using System;
using System.Reflection;

namespace Entities.DeviceOriented
{
    public class Singleton<T> where T : class
    {
        protected Singleton()
        {
        }

        public static T Instance
        {
            get 
            { 
                return SingletonCreator<T>.CreatorInstance; 
            }
        }

        private sealed class SingletonCreator<TS> where TS : class
        {

            /// <summary>
            /// Runs once per TS when the nested type initializes. Without such a constructor,
            /// GetConstructor returns null and the Invoke call throws.
            /// </summary>
            private static readonly TS _instance =
                                    (TS)typeof(TS).GetConstructor(
                                        BindingFlags.Instance | BindingFlags.NonPublic, null, 
                                        new Type[0], 
                                        new ParameterModifier[0]).Invoke(null);

            public static TS CreatorInstance
            {
                get 
                { 
                    return _instance; 
                }
            }
        }
    }
}
