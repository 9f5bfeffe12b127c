using JalteNix.GuiTest;
using Zenlavo.Facade;

namespace JalteNix.Facade
{
    public static class FacadeSelector
    {
        /// <summary>
        /// The facade that fake_facade asks for: the real core, or FakeFacade asking its
        /// questions, or FakeFacade with its answers preset so that no dialog appears (auto signs
        /// in from its secure store, nologin shows the sign-in window).
        /// </summary>
        public static IFacade Create(AppSettings.FakeFacadeOptions option)
        {
            if (option == AppSettings.FakeFacadeOptions.Real)
                return new FacadeMethodWrapper();

            // The questions decide the other statuses; a sign-in that passes them all is Ready.
            var fake = new FakeFacade { DefaultUserStatus = UserStatus.Ready };
            if (option == AppSettings.FakeFacadeOptions.Questions)
                return fake;

            fake.LazyCodeState.Value = FakeFacade.ItemState.NotExists;
            fake.SecureStoreState.Value = option == AppSettings.FakeFacadeOptions.AutoLogin ? FakeFacade.ItemState.Good : FakeFacade.ItemState.NotExists;
            fake.IsActivationOk.Value = true;
            fake.IsNetworkError.Value = false;
            fake.IsProfileExistsInCloud.Value = true;
            fake.IsUserAlreadyExists.Value = false;
            return fake;
        }
    }
}
