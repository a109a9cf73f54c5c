/*
 * Converts data-layer model objects into their logic subclasses by reflection, calling the logic
 * type's public constructor that takes the model.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Leap.Diagnostics.Logic
{
    public class LogicFactory
    {
        public static TLogic ConvertToLogic<TModel, TLogic>(TModel source) where TLogic: TModel, new()
        {
            if (source == null)
            {
                // A null source yields null, so lookups that find nothing pass straight through.
                return default(TLogic);
            }

            ConstructorInfo constructor = typeof(TLogic).GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(TModel) }, null);

            return (TLogic)constructor.Invoke(new object[] { source });
        }

        public static List<TLogic> ConvertObjectListToLogicList<TModel, TLogic>(List<TModel> source) where TLogic: new()
        {
            List<TLogic> result = new List<TLogic>();

            foreach (TModel model in source)
            {
                // TLogic must have a public constructor taking exactly TModel; otherwise the
                // lookup gives null and the invoke throws.
                ConstructorInfo constructor = typeof(TLogic).GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(TModel) }, null);

                result.Add((TLogic)constructor.Invoke(new object[] { model }));

            }

            return result;
        }

        public static List<TModel> ConvertLogicListToObjectList<TModel, TLogic>(List<TLogic> source)
        {
            List<TModel> result = new List<TModel>();

            foreach (TLogic logic in source)
            {
                // The cast through object is checked only at run time and throws
                // InvalidCastException for an element that is not a TModel.
                result.Add((TModel)(object)logic);
            }

            return result;
            
        }

        public static enumType SetEnumFromString<enumType>(string strValue)
        {
            // Enum.Parse matches names case-sensitively and throws ArgumentException for an
            // unknown name.
            return (enumType)Enum.Parse(typeof(enumType), strValue);
        }
    }
}
