/*
 * Carries a user's email, role and pending flag between managed code and native structs. It reads
 * the flag from one struct type and writes a different struct type that has no flag.
 */
using System;
using System.Text;
using QualeDex;
using QualeDex.SimpleHLFacade;
using AutoConverter;


namespace JalteNix.Model
{
    public class UserPermission
    {
        public string Email { get; set; }
        public UserRole UserRole { get; set; }
        public bool IsPending { get; set; }

        public UserPermission() { }

        public UserPermission(tres_user_with_permission_t upF)
        {
            Email = upF.email.Convert();
            // The role is cast straight from and, in ToStruct, back to its number.
            UserRole = (UserRole)upF.permission;
            // Only a native 1 means pending; 0 or any other value such as 2 gives false.
            IsPending = upF.isPending == 1;
        }

        public tres_user_permission_t ToStruct()
        {
            return new tres_user_permission_t()
                {
                    email = Email.Convert(),
                    permission = (uint)UserRole
                };
        }
    }
}
