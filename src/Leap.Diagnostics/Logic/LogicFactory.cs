using System;
using System.Collections.Generic;
using System.Reflection;

namespace Leap.Diagnostics.Logic
{
    public class LogicFactory
    {
        public static Logic ConvertToLogic<Model, Logic>(Model source) where Logic: Model, new()
        {
            if (source == null)
            {
                return default(Logic);
            }

            ConstructorInfo mi = typeof(Logic).GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Model) }, null);

            return (Logic)mi.Invoke(new object[] { source });
        }

        public static List<Logic> ConvertObjectListToLogicList<Model, Logic>(List<Model> source) where Logic: new()
        {
            List<Logic> result = new List<Logic>();

            foreach (Model mod in source)
            {
                ConstructorInfo mi = typeof(Logic).GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(Model) }, null);

                object obj = (Logic)mi.Invoke(new object[] { mod });

                result.Add((Logic)obj);

            }

            return result;
        }

        public static List<Model> ConvertLogicListToObjectList<Model, Logic>(List<Logic> source)
        {
            List<Model> result = new List<Model>();

            foreach (Logic log in source)
            {
                object t = log;

                result.Add((Model)t);
            }

            return result;
            
        }

        public static enumType SetEnumFromString<enumType>(string strValue)
        {
            return (enumType)Enum.Parse(typeof(enumType), strValue);
        }
    }
}
