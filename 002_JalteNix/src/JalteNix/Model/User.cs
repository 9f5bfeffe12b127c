/*
 * Holds a user's name and email read from a native user struct, and acts as a list item that is
 * matched and refreshed by email alone.
 */
using System;
using System.Text;
using QualeDex.SimpleHLFacade;

namespace JalteNix.Model
{
    public class User : IListItem<User>
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsCurrentUser { get {
            // True only when the GUI model exists, has a current user, and that user's email
            // equals this one; the name plays no part.
            return GuiModel.Instance != null && GuiModel.Instance.CurrentUser!= null && GuiModel.Instance.CurrentUser.Email == Email;
        } }

        public static User FromStruct(QualeDex.tres_user_t userF)
        {
            return new User()
            {
                Name = userF.name.Convert(),
                Email = userF.email.Convert()
            };
        }
        #region IListItem
        public void RefreshDataFrom(User newData)
        {
            Name = newData.Name;
            Email = newData.Email;
        }

        public bool Equals(User data)
        {
            // Two users with the same email but different names count as equal, and
            // RefreshDataFrom then copies the new name over.
            return data.Email == Email;
        }
        #endregion
    }
}
