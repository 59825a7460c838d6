// Stand-in for the Plugin.Firebase package's cloud messaging (not served here): the token that
// the messaging service issues once for this installation and keeps.
namespace Plugin.Firebase.CloudMessaging
{
    public interface IFirebaseCloudMessaging
    {
        Task CheckIfValidAsync();
        Task<string> GetTokenAsync();
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current { get; } = new FirebaseCloudMessaging();
    }

    class FirebaseCloudMessaging : IFirebaseCloudMessaging
    {
        const string Store = "com.google.firebase.messaging";

        public Task CheckIfValidAsync() => Task.CompletedTask;

        public Task<string> GetTokenAsync()
        {
            var token = Preferences.Get("token", (string)null, Store);
            if (token == null)
            {
                token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                Preferences.Set("token", token, Store);
            }
            return Task.FromResult(token);
        }
    }
}
