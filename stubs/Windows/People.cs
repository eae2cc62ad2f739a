// Stand-in for the Windows Runtime people store (user data accounts, contacts, contact
// annotations). Everything is kept in one JSON file, people.json in the companion's data folder,
// so a run can be read back.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Windows.ApplicationModel.UserDataAccounts
{
    public enum UserDataAccountStoreAccessType { AllAccountsReadOnly, AppAccountsReadWrite }

    public sealed class UserDataAccount
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string UserDisplayName { get; set; } = "";
        public List<string> ExplictReadAccessPackageFamilyNames { get; set; } = new();
        public Task SaveAsync() { Contacts.PeopleFile.Save(); return Task.CompletedTask; }
    }

    public sealed class UserDataAccountStore
    {
        public Task<IReadOnlyList<UserDataAccount>> FindAccountsAsync() =>
            Task.FromResult<IReadOnlyList<UserDataAccount>>(Contacts.PeopleFile.Data.Accounts.ToList());

        public Task<UserDataAccount> CreateAccountAsync(string userDisplayName)
        {
            var a = new UserDataAccount { UserDisplayName = userDisplayName };
            Contacts.PeopleFile.Data.Accounts.Add(a);
            Contacts.PeopleFile.Save();
            return Task.FromResult(a);
        }
    }

    public static class UserDataAccountManager
    {
        public static Task<UserDataAccountStore> RequestStoreAsync(UserDataAccountStoreAccessType _) =>
            Task.FromResult(new UserDataAccountStore());
    }
}

namespace Windows.ApplicationModel.Contacts
{
    using Windows.ApplicationModel.UserDataAccounts;
    using Windows.Storage.Streams;

    /// <summary>The people store's file: loaded on first use, written after every change.</summary>
    public static class PeopleFile
    {
        public sealed class Content
        {
            public List<UserDataAccount> Accounts { get; set; } = new();
            public List<ContactList> Lists { get; set; } = new();
            public List<ContactAnnotationList> AnnotationLists { get; set; } = new();
        }

        public static string PathName => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentShareCompanion", "people.json");

        private static Content? _data;
        public static Content Data => _data ??= File.Exists(PathName)
            ? JsonSerializer.Deserialize<Content>(File.ReadAllText(PathName)) ?? new Content()
            : new Content();

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            File.WriteAllText(PathName, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Forgets what is in memory, so the next use reads the file again.</summary>
        public static void Reload() => _data = null;
    }

    public enum ContactStoreAccessType { AppContactsReadWrite, AllContactsReadOnly, AllContactsReadWrite }
    public enum ContactAnnotationStoreAccessType { AppAnnotationsReadWrite, AllAnnotationsReadWrite }

    [Flags]
    public enum ContactAnnotationOperations : uint
    {
        None = 0, ContactProfile = 1, Message = 2, AudioCall = 4, VideoCall = 8, SocialFeeds = 16, Share = 32,
    }

    public sealed class Contact
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string FirstName { get; set; } = "";
        public string RemoteId { get; set; } = "";
        public string Notes { get; set; } = "";
        [JsonIgnore] public RandomAccessStreamReference? SourceDisplayPicture { get; set; }
    }

    public sealed class ContactBatch
    {
        internal ContactBatch(IReadOnlyList<Contact> contacts) => Contacts = contacts;
        public IReadOnlyList<Contact> Contacts { get; }
    }

    /// <summary>Reads the list as it was when the reader was made, in batches of 100.</summary>
    public sealed class ContactReader
    {
        private readonly List<Contact> _snapshot;
        private int _next;
        internal ContactReader(IEnumerable<Contact> contacts) => _snapshot = contacts.ToList();

        public Task<ContactBatch> ReadBatchAsync()
        {
            var batch = _snapshot.Skip(_next).Take(100).ToList();
            _next += batch.Count;
            return Task.FromResult(new ContactBatch(batch));
        }
    }

    public sealed class ContactList
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; } = "";
        public string UserDataAccountId { get; set; } = "";
        public List<Contact> Contacts { get; set; } = new();

        public ContactReader GetContactReader() => new(Contacts);

        public Task<Contact?> GetContactFromRemoteIdAsync(string remoteId) =>
            Task.FromResult(Contacts.FirstOrDefault(c => c.RemoteId == remoteId));

        public Task SaveContactAsync(Contact contact)
        {
            if (!Contacts.Contains(contact)) Contacts.Add(contact);
            PeopleFile.Save();
            return Task.CompletedTask;
        }

        public Task DeleteContactAsync(Contact contact)
        {
            Contacts.RemoveAll(c => c.Id == contact.Id);
            PeopleFile.Save();
            return Task.CompletedTask;
        }
    }

    public sealed class ContactStore
    {
        public Task<IReadOnlyList<ContactList>> FindContactListsAsync() =>
            Task.FromResult<IReadOnlyList<ContactList>>(PeopleFile.Data.Lists.ToList());

        public Task<ContactList> CreateContactListAsync(string displayName, string userDataAccountId)
        {
            var l = new ContactList { DisplayName = displayName, UserDataAccountId = userDataAccountId };
            PeopleFile.Data.Lists.Add(l);
            PeopleFile.Save();
            return Task.FromResult(l);
        }
    }

    public sealed class ContactAnnotation
    {
        public string ContactId { get; set; } = "";
        public string RemoteId { get; set; } = "";
        public ContactAnnotationOperations SupportedOperations { get; set; }
        public Dictionary<string, object> ProviderProperties { get; set; } = new();
    }

    public sealed class ContactAnnotationList
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string UserDataAccountId { get; set; } = "";
        public List<ContactAnnotation> Annotations { get; set; } = new();

        public Task DeleteAsync()
        {
            PeopleFile.Data.AnnotationLists.RemoveAll(l => l.Id == Id);
            PeopleFile.Save();
            return Task.CompletedTask;
        }

        public Task<bool> TrySaveAnnotationAsync(ContactAnnotation annotation)
        {
            Annotations.Add(annotation);
            PeopleFile.Save();
            return Task.FromResult(true);
        }
    }

    public sealed class ContactAnnotationStore
    {
        public Task<IReadOnlyList<ContactAnnotationList>> FindAnnotationListsAsync() =>
            Task.FromResult<IReadOnlyList<ContactAnnotationList>>(PeopleFile.Data.AnnotationLists.ToList());

        public Task<ContactAnnotationList> CreateAnnotationListAsync(string userDataAccountId)
        {
            var l = new ContactAnnotationList { UserDataAccountId = userDataAccountId };
            PeopleFile.Data.AnnotationLists.Add(l);
            PeopleFile.Save();
            return Task.FromResult(l);
        }
    }

    public static class ContactManager
    {
        public static Task<ContactStore> RequestStoreAsync(ContactStoreAccessType _) => Task.FromResult(new ContactStore());
        public static Task<ContactAnnotationStore> RequestAnnotationStoreAsync(ContactAnnotationStoreAccessType _) =>
            Task.FromResult(new ContactAnnotationStore());
    }
}
