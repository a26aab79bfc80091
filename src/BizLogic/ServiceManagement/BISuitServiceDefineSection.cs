/*
 * Reads the "BISuitServiceDefine" configuration section, whose ServiceProviderConfig collection
 * holds one TaskCategoryItem per service and task category pair, each with its invoke URL and an
 * optional method. GetConfig only casts what ConfigurationManager returns for that name, so a file
 * without the section gives null and a section of another type throws InvalidCastException.
 */
using System.Configuration;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Web.config section "BISuitServiceDefine": the services that this host provides.
    /// </summary>
    public class BISuitServiceDefineSection : ConfigurationSection
    {
        public static BISuitServiceDefineSection GetConfig()
        {
            return (BISuitServiceDefineSection)ConfigurationManager.GetSection("BISuitServiceDefine");
        }

        [ConfigurationProperty("ServiceProviderConfig")]
        [ConfigurationCollection(typeof(TaskCategoryItem))]
        public TaskCategoryItemCollection ServiceProviderConfig
        {
            get { return (TaskCategoryItemCollection)this["ServiceProviderConfig"]; }
        }
    }

    public class TaskCategoryItemCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new TaskCategoryItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            TaskCategoryItem objItem = (TaskCategoryItem)element;
            // The key joins both categories with "/", for example "DataFlow/数据转换", so items are
            // told apart by the pair and not by either category alone.
            return objItem.ServiceCategory + "/" + objItem.TaskCategory;
        }
    }

    public class TaskCategoryItem : ConfigurationElement
    {
        [ConfigurationProperty("ServiceCategory", IsRequired = true)]
        public string ServiceCategory { get { return (string)this["ServiceCategory"]; } }

        [ConfigurationProperty("TaskCategory", IsRequired = true)]
        public string TaskCategory { get { return (string)this["TaskCategory"]; } }

        //Relative to the host name
        [ConfigurationProperty("ServiceInvokeURL", IsRequired = true)]
        public string ServiceInvokeURL { get { return (string)this["ServiceInvokeURL"]; } }

        /// <summary>
        /// Unlike the other three attributes, InvokeMethod may be left out of an item.
        /// </summary>
        [ConfigurationProperty("InvokeMethod")]
        public string InvokeMethod { get { return (string)this["InvokeMethod"]; } }
    }
}
