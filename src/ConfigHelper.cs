/*
 * Reads settings from a JSON file in the application base directory, using appsettings.json when
 * no name is given. Every public call builds a new configuration root, so nothing is cached and
 * each call reads the file again. Scalar values and bound models fall back to the caller's default
 * on any exception, while a missing connection string throws.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace FensaZo.Common
{
    public class ConfigHelper
    {
        /// <summary>
        /// 构建配置
        /// </summary>
        private static IConfigurationRoot BuildConfigurationRoot(string fileName = "")
        {
            var builder = new ConfigurationBuilder();
            string currentPath = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "appsettings.json";
            }
            // The extension check is exact and case-sensitive, so "settings.JSON" gives ".JSON"
            // and is rejected with NotSupportedException, just like a non-JSON file.
            if (Path.GetExtension(fileName) != ".json")
            {
                throw new NotSupportedException("core下不支持非json文件");
            }
            // AddJsonFile is called without the optional flag, so a missing file makes Build
            // throw; GetConfig and GetModel turn that into their default value.
            builder.SetBasePath(currentPath).AddJsonFile(fileName);
            var configurationRoot = builder.Build();
            return configurationRoot;
        }

        /// <summary>
        /// 获取一个配置节点对应的值，将字符串转换为相应类型时，转换失败会直接返回 默认值
        /// </summary>
        public static T GetConfig<T>(string nodeName, T defaultValue, string fileName = "")
        {
            try
            {
                var build = BuildConfigurationRoot(fileName);

                // Nested keys use the colon separator, for example "Logging:LogLevel". A section
                // that has children but no value of its own yields null here, which returns the
                // default.
                var value = build.GetSection(nodeName).Value;

                if (string.IsNullOrWhiteSpace(value))
                {
                    return defaultValue;
                }
                // Convert.ChangeType handles IConvertible targets, so "30" becomes int 30; "abc"
                // for an int throws and the catch returns defaultValue.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 获取节点下的配置信息   无法直接支持解析内部数组之类的只能TOJSON解析
        /// </summary>
        public static T GetModel<T>(string nodeName, T defaultValue, string fileName = "") where T : new()
        {
            try
            {
                // Binding onto a new instance means properties absent from the section keep the
                // type's own initial values. The default is returned only when loading or binding
                // throws, not when the section is simply missing.
                T model = new T();
                var build = BuildConfigurationRoot(fileName);
                build.GetSection(nodeName).Bind(model);

                return model;
            }
            catch
            {
                return defaultValue;
            }
        }


        public static string GetConnectionString(string dbName)
        {
            var configurationRoot = BuildConfigurationRoot();
            var connectionString = configurationRoot.GetConnectionString(dbName);
            // This method has no default: an absent or blank entry under ConnectionStrings throws,
            // naming the requested key.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new Exception("未获取到节点：" + dbName + "数据库连接");
            }

            return connectionString;
        }
    }
}
