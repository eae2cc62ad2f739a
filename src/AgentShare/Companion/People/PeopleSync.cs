/*
 * Mirrors online or idle agents into a named Windows contact list and writes a ranked annotation
 * list over those contacts. InitializeAsync finds or creates the user data account, the contact
 * list and an annotation list. SyncAsync calls it whenever either list field is still null, then
 * upserts each active agent keyed by its id as remote id, deletes stale contacts, and passes the
 * same ordered list to RefreshRanksAsync. Ranks are rebuilt only when the ordered id signature
 * differs from the last stored one. ClearAsync empties the contact list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Contacts;
using Windows.ApplicationModel.UserDataAccounts;
using Windows.Storage.Streams;

namespace AgentShare.Companion.People;

/// <summary>
/// Writes the active agents into a Windows contact list and into a contact
/// annotation list that carries their rank.
/// </summary>
public sealed class PeopleSync
{
    private const string PeopleContractAccount = "com.microsoft.peoplecontract";
    private const string WindowsSystemPfn = "com.microsoft.windows.system";
    private const string ListName = "Agent Share";

    private UserDataAccount? _account;
    private ContactList? _list;
    private ContactAnnotationStore? _annotationStore;
    private ContactAnnotationList? _annotationList;

    public async Task InitializeAsync()
    {
        var store = await UserDataAccountManager.RequestStoreAsync(UserDataAccountStoreAccessType.AppAccountsReadWrite);

        // The account is matched by display name, and the first match wins.
        foreach (var a in await store.FindAccountsAsync())
            if (a.UserDisplayName == PeopleContractAccount) { _account = a; break; }

        if (_account is null)
        {
            _account = await store.CreateAccountAsync(PeopleContractAccount);
            // Read access is granted only on a newly created account, and SaveAsync persists it;
            // an account found by name is left as it is.
            _account.ExplictReadAccessPackageFamilyNames.Add(WindowsSystemPfn);
            await _account.SaveAsync();
        }

        var contactStore = await ContactManager.RequestStoreAsync(ContactStoreAccessType.AppContactsReadWrite);
        foreach (var l in await contactStore.FindContactListsAsync())
            if (l.DisplayName == ListName) { _list = l; break; }

        _list ??= await contactStore.CreateContactListAsync(ListName, _account.Id);

        _annotationStore = await ContactManager.RequestAnnotationStoreAsync(ContactAnnotationStoreAccessType.AppAnnotationsReadWrite);
        // The first annotation list returned is taken without checking which account it belongs
        // to.
        foreach (var al in await _annotationStore.FindAnnotationListsAsync())
        {
            _annotationList = al;
            break;
        }
        _annotationList ??= await _annotationStore.CreateAnnotationListAsync(_account.Id);
    }

    public async Task SyncAsync(IReadOnlyList<AgentDto> agents)
    {
        try
        {
            // A failed or partial earlier initialization is retried on the next sync because the
            // list fields stay null.
            if (_list is null || _annotationList is null) await InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Error("PeopleSync init failed (People/Contacts API unavailable?)", ex);
            return;
        }

        if (_list is null || _annotationList is null)
        {
            Log.Warn("PeopleSync: no contact/annotation list after init");
            return;
        }

        // Sorting compares the LastActiveAt text, not parsed times; a null becomes the empty
        // string and so sorts after any non-empty value.
        var active = agents.Where(a => a.IsOnlineOrIdle)
            .OrderByDescending(a => a.LastActiveAt ?? "").ToList();

        // The comparison ignores case, so a stored remote id that differs only in case still
        // counts as active.
        var activeIds = new HashSet<string>(active.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);

        foreach (var a in active)
        {
            // A failure is logged per agent so the remaining agents are still upserted.
            try { await UpsertContactAsync(a); }
            catch (Exception ex) { Log.Error($"PeopleSync upsert '{a.Name}' failed", ex); }
        }

        var reader = _list.GetContactReader();
        while (true)
        {
            var batch = await reader.ReadBatchAsync();
            if (batch.Contacts.Count == 0) break;
            foreach (var c in batch.Contacts)
            {
                // Contacts with no remote id are kept; only those whose id is missing from the
                // active set are deleted.
                if (string.IsNullOrEmpty(c.RemoteId) || activeIds.Contains(c.RemoteId)) continue;
                await _list.DeleteContactAsync(c);
            }
        }
        await RefreshRanksAsync(active);
        Log.Info($"PeopleSync: {active.Count} active agent(s) (account={_account?.Id ?? "-"})");
    }

    private async Task UpsertContactAsync(AgentDto agent)
    {
        // Looking up by remote id first makes the save update an existing contact instead of
        // adding a duplicate.
        var existing = await _list!.GetContactFromRemoteIdAsync(agent.Id);
        existing ??= new Contact();
        existing.FirstName = agent.Name;
        existing.RemoteId = agent.Id;
        // For example, Role "Scout" and Status "idle" give "Scout · idle"; an empty role gives
        // just "idle".
        existing.Notes = string.IsNullOrEmpty(agent.Role) ? agent.Status : $"{agent.Role} · {agent.Status}";
        existing.SourceDisplayPicture = RandomAccessStreamReference.CreateFromUri(
            new Uri("ms-appx:///Assets/Square150x150Logo.png"));
        await _list.SaveContactAsync(existing);
    }

    private string _lastRankSig = "";

    private async Task RefreshRanksAsync(IReadOnlyList<AgentDto> active)
    {
        if (_annotationStore is null || _account is null) return;

        // Ids a and b give "a|b"; because order is part of the signature, a reordering alone
        // triggers a rebuild.
        var sig = string.Join("|", active.Select(a => a.Id));
        if (sig == _lastRankSig) return;

        try
        {
            // Annotations are replaced by deleting and recreating the whole list rather than
            // editing entries one by one.
            if (_annotationList != null)
                await _annotationList.DeleteAsync();

            _annotationList = await _annotationStore.CreateAnnotationListAsync(_account.Id);
            var rank = 1;
            var missing = false;
            foreach (var agent in active)
            {
                var contact = await _list!.GetContactFromRemoteIdAsync(agent.Id);
                if (contact is null) { missing = true; continue; }
                var ann = new ContactAnnotation
                {
                    ContactId = contact.Id,
                    RemoteId = agent.Id,
                    SupportedOperations =
                        ContactAnnotationOperations.Message |
                        ContactAnnotationOperations.Share,
                };
                // Ranks follow the active order from 1, and a skipped agent uses no rank, so ranks
                // stay consecutive.
                ann.ProviderProperties.Add("Rank", rank++);
                ann.ProviderProperties.Add("inboxId", agent.Id);
                await _annotationList.TrySaveAnnotationAsync(ann);
            }
            // With a contact missing the signature stays unset, so the next sync ranks again.
            _lastRankSig = missing ? "" : sig;
        }
        catch (Exception ex)
        {
            Log.Error("PeopleSync rank refresh failed", ex);
            // Clearing the signature makes the next sync attempt the rebuild again.
            _lastRankSig = "";
        }
    }

    public async Task ClearAsync()
    {
        if (_list is null) return;
        // Every batch is read, as in the loop in SyncAsync.
        var reader = _list.GetContactReader();
        while (true)
        {
            var batch = await reader.ReadBatchAsync();
            if (batch.Contacts.Count == 0) break;
            // Unlike SyncAsync, this deletes contacts without a remote id as well.
            foreach (var c in batch.Contacts) await _list.DeleteContactAsync(c);
        }
    }
}
