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

            var fake = new FakeFacade();
            if (option == AppSettings.FakeFacadeOptions.Questions)
                return fake;

            fake.LazyCodeState.Value = FakeFacade.ItemState.NotExists;
            fake.SecureStoreState.Value = option == AppSettings.FakeFacadeOptions.AutoLogin ? FakeFacade.ItemState.Good : FakeFacade.ItemState.NotExists;
            fake.IsActivationOk.Value = true;
            fake.IsNetworkError.Value = false;
            fake.IsProfileExistsInCloud.Value = true;
            fake.IsUserAlreadyExists.Value = false;
            fake.DefaultUserStatus = UserStatus.Ready;
            return fake;
        }
    }
}
