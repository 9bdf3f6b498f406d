using System;
using System.Linq;

namespace FensaZo.Common
{
    public static class TypeUtility
    {
        /// <summary>
        /// 判断泛型T是否拥有指定名称的特性，如果有且指定的构造函数参数个数满足paramIndex，则返回指定的构造函数参数的实际值。语义：获取特性构造函数参数对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t">泛型类型实例</param>
        /// <param name="attributeName">准备获取特性的类型名称</param>
        /// <param name="paramIndex">特性的构造函数参数索引</param>
        /// <returns></returns>
        public static object GetCustomAttributeConstructorParamValue<T>(T t, string attributeName, int paramIndex)
        {
            Type type = t.GetType();
            var attr = type.CustomAttributes.FirstOrDefault(it => it.AttributeType.Name == attributeName);
            if (attr != null)
            {
                if (attr.ConstructorArguments.Count > paramIndex)
                    return attr.ConstructorArguments[paramIndex].Value;
            }
            return null;
        }

        /// <summary>
        /// 设置泛型类型实例t中以参数propertName为属性同名的属性值为参数value
        /// </summary>
        /// <typeparam name="T">泛型类型</typeparam>
        /// <param name="t"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public static void SetPropertiesValue<T>(T t, string propertyName, object value)
        {
            Type type = t.GetType();
            var property = type.GetProperties().FirstOrDefault(it => it.Name == propertyName);
            if (property != null)
                property.SetValue(t, value);
        }

        /// <summary>
        /// D needs a parameterless constructor. Source properties are read from the runtime type of
        /// s and matched to D by exact name. If an exception occurs, properties copied before it
        /// are kept and the rest keep their defaults.
        /// </summary>
        public static D Mapper<D, S>(S s)
        {
            D d = Activator.CreateInstance<D>();
            try
            {
                Type st = s.GetType();
                Type dt = typeof(D);
                foreach (var itemSt in st.GetProperties())
                {
                    foreach (var itemD in dt.GetProperties())
                    {
                        if (itemD.Name == itemSt.Name)
                        {
                            if (itemD.CanWrite)
                                itemD.SetValue(d, itemSt.GetValue(s));
                            break;
                        }
                    }
                }
            }
            catch
            {

            }
            return d;
        }
    }
}
