using System.Data.SqlClient;
using System.Collections.Generic;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 实体接口
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// 获取一个值，判断该实体是是否为新实体。
        /// true：这是一个新的实体
        /// false：这个实体已经保存在数据库
        /// </summary>
        bool IsNew { get; }

        /// <summary>
        /// 设置一个值，该方法会将自动记录修改的属性。
        /// </summary>
        /// <param name="property"></param>
        /// <param name="value"></param>
        void SetValue(string property, object value);

        /// <summary>
        /// 获取一个实体值，根据给定的属性名称。
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        object GetValue(string property);

        /// <summary>
        /// 获取修改的属性集合。
        /// </summary>
        Dictionary<string,object> Modifies { get;}

        /// <summary>
        /// 接受改变，重置修改集合。
        /// </summary>
        void AcceptChanged();
    }
}
