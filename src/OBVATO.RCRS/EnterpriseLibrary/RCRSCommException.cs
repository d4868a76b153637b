/*
 * Adds nothing to ApplicationException but its type, so handlers of ApplicationException also
 * catch it.
 */
using System;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 实体定义错误时抛出的异常。
    /// </summary>
    public class RCRSCommException : ApplicationException
    {
        public RCRSCommException(string message)
            : base(message)
        {
        }
    }
}
