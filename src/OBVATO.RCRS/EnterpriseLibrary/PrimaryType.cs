/*
 * Lists two primary-key kinds, Guid and Assign, as named values.
 */
using System;

namespace OBVATO.RCRS.EnterpriseLibrary
{
   public enum PrimaryType
   {
       Guid,
       Assign
   }
}
