/*
 * Pairs a users model with cancel and apply commands; the constructor sets only the users model,
 * so both commands stay null until assigned.
 */
namespace JalteNix
{
    using System.Windows;
    using System.Windows.Input;

    using JalteNix.Controls;

    public class TresorPermissionModel
    {
        public ICommand CancelCommand { get; set; }

        public ICommand ApplyCommand { get; set; }
        public TresorUsersModel UsersModel { get; set; }

        public TresorPermissionModel(TresorUsersModel usersModel)
        {
            this.UsersModel = usersModel;
        }
    }
}
