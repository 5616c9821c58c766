/*
 * Drives one row of a publish list, binding a single publish candidate to the UI: its publish type
 * and progress, name and version metadata, tags, target location, nested paths and canvas
 * navigation. The constructor wires the commands and calls Load, which fills the location
 * drop-down, seeds Tags and registers the candidate's containers with the canvas positioner under
 * the index string. Library data arrives later through SetRepoInfo or UpsertRepoInfo, which set
 * repoDataRetrieved and rerun CheckName so uniqueName and PublishEnabled can change. Publish hands
 * the work to the canvas context, streams log lines to the UI thread, raises Published on success,
 * refreshes every binding and then awaits the parent callback. Most display properties are
 * recomputed on each read from Cand's PublishType and PublishProgress, so any change to those
 * needs explicit change notifications.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI;

/// <summary>
/// Rows are sorted by the filter flags in BasePublishViewModel through the Visibility override.
/// Changed, IsPotentialSnippet and Unchanged are built so that exactly one of them is true for any
/// candidate.
/// </summary>
public class PublishCandidateViewModel : BasePublishViewModel
{
    /// <summary>
    /// Index of this candidate in cc.PublishCandidates. Its string form is also the key for the
    /// navigation targets held by the positioner.
    /// </summary>
    int originalIndex = -1;
    DefinitionLibrary.Document.IPublishCandidate Cand;
    DefinitionLibrary.Document.ICanvasPositioner cp;
    DefinitionLibrary.Document.ICanvasContext cc;

    readonly Func<PublishCandidateViewModel, Task> ParentPostPublishCallback;
    readonly Action ParentNaviationCallback;
    /// <summary>
    /// Slugs already in the library. CheckName tests the slug of the new name against this set.
    /// SetRepoInfo replaces it and UpsertRepoInfo adds to it.
    /// </summary>
    HashSet<string> librarySlugs = new HashSet<string>();
    /// <summary>
    /// Library tags as first received, without the first entry of RepoTags. RemoveTag uses this set
    /// to decide whether a removed tag goes back into the suggestions.
    /// </summary>
    HashSet<string> originalLibraryTags;
    List<Shared.IRemoteStorageLocation> locations;
    /// <summary>
    /// repoDataRetrieved stays false until SetRepoInfo runs, and it gates name editing, tags and
    /// publishing. uniqueName is written only by CheckName.
    /// </summary>
    bool repoDataRetrieved, uniqueName;
    Shared.IFileLogger logger;
    bool detailsExpanded = false;
    ObservableCollection<string> repoTags = null;
    string currentTag = null;
    ObservableCollection<LocationDropDownItem> locationInfo = null;
    string checkNameResult = null;
    string publishLog = null;
    public event EventHandler? Published;

    /// <summary>
    /// Reads the cluster from the context by index, not from Cand. It collects the instance ids of
    /// the parent containers over all of the cluster's nodes and reports them, deduplicated,
    /// together with each node's group id.
    /// </summary>
    void RaiseClusterPublished(int originalIndex)
    {
        var cluster = cc.PublishCandidates[originalIndex];
        var parentContainers = new List<Guid>();
        var rootContainers = new List<Guid>();
        foreach (var n in cluster.Nodes)
        {
            var rcs = n.AncestorContainerNodes;
            if (rcs != null && rcs.Any())
            {
                rootContainers.AddRange(rcs.Select(c => c.InstanceId));
            }

            if (n.ParentContainers != null && n.ParentContainers.Any())
            {
                parentContainers.AddRange(n.ParentContainers.Select(c => c.InstanceId).Where(id => true));
            }
        }

        // Only the container ids are passed through Distinct. Two nodes that share a group id both
        // appear in the group id sequence.
        Published?.Invoke(this, new PublishSetEventArgs(originalIndex, parentContainers.Distinct(), cluster.Nodes.Select(n => n.GroupId)));
    }
    /// <summary>
    /// Stores the collaborators and builds the commands before Load runs, because Load reads
    /// locations, Cand and cp. PublishCommand captures the constructor's index and not the field.
    /// </summary>
    internal PublishCandidateViewModel(DefinitionLibrary.Document.IPublishCandidate pc, DefinitionLibrary.Document.ICanvasContext dc, DefinitionLibrary.Document.ICanvasPositioner cp, int index, bool isTopLevelCandidate, Func<PublishCandidateViewModel, Task> parentPostPublishCallback, Action parentNaviationCallback, IEnumerable<DefinitionLibrary.Shared.IRemoteStorageLocation> publishableLocations, DefinitionLibrary.Shared.IFileLogger logger)
    {
        this.Cand = pc;
        this.cp = cp;
        this.ParentPostPublishCallback = parentPostPublishCallback;
        this.ParentNaviationCallback = parentNaviationCallback;
        this.cc = dc;

        // Takes a snapshot of the locations. A null argument leaves the list null, and Load then
        // logs "No locations".
        this.locations = publishableLocations?.ToList();

        this.originalIndex = index;
        this.logger = logger;
        this.isTopLevelCandidate = isTopLevelCandidate;
        AddTagCommand = new RelayCommand(AddTag);
        RemoveTagCommand = new RelayCommand<string>(RemoveTag);
        PreviousLocationCommand = new RelayCommand(PreviousLocation);
        NextLocationCommand = new RelayCommand(NextLocation);
        PublishCommand = new RelayCommand(async () => await Publish(index));
        CheckNameCommand = new RelayCommand(CheckName);
        ConvertToUpdateCommand = new RelayCommand(ConvertToUpdate);
        ConvertToForkCommand = new RelayCommand(ConvertToFork);

        Load();
    }

    /// <summary>
    /// Everything runs inside one try block, so an exception is logged and construction still
    /// finishes. Properties assigned before the failure keep their values.
    /// </summary>
    void Load()
    {
        try
        {
            // Null locations are dropped and the rest are ordered by LocationId. When nothing is
            // left, LocationInfo stays null.
            var locations = this.locations?.Where(l => l != null).OrderBy(l => l.LocationId).Select(l =>
            new LocationDropDownItem(l?.LocationId, l?.Label, l?.LocationType, l?.Owner))?? null;

            if (locations == null || !locations.Any())
                logger?.Log("No locations");
            else
                LocationInfo = new ObservableCollection<LocationDropDownItem>(locations);

            // Goes through the setter, so the lowercased URL is written back into Cand.NewUrl. If
            // a location id matches, the author of the new metadata is set as well. For example,
            // "Org/Repo" is stored as "org/repo".
            SelectedLocationUrl = Cand?.NewUrl?.ToLower();

            if (string.IsNullOrEmpty(SelectedLocationUrl))
            {
                logger?.Log("Selected location URL is null");
            }

            if (Cand == null)
                logger?.Log("Cand is null");
            else if (Cand.PublishType != PublishType.None && Cand.NewMetaData == null)
                logger?.Log("Cand.NewMetaData is null");

            if (Cand?.Nodes == null)
                logger?.Log("Cand.Nodes is null");
            else if (!Cand.Nodes.Any())
                logger?.Log("Empty Cand.Nodes");

            // New metadata tags take priority, then the latest metadata tags, then an empty list.
            // The collection is a copy, so AddTag and RemoveTag must update Tags and
            // NewMetaData.Tags separately.
            Tags = Cand?.NewMetaData == null || Cand?.NewMetaData?.Tags == null ? new ObservableCollection<string>(Cand?.LatestMetaData?.Tags == null ? new List<string>() : Cand?.LatestMetaData?.Tags) : new ObservableCollection<string>(Cand.NewMetaData.Tags);
            // Skip(1) leaves out the first repo tag, the same way the RepoTags setter does.
            if (RepoTags != null)
                this.originalLibraryTags = new HashSet<string>(RepoTags?.Skip(1));
            // Flattens the parent containers of every node and filters them through
            // RemoveMultipleInstancesInSameDocuments. The result feeds the Locate, Next and
            // Previous buttons and the NumInSet count.
            var navigationNodes = Cand?.Nodes?.SelectMany(n => n?.ParentContainers)?.RemoveMultipleInstancesInSameDocuments()?.ToList();
            cp?.RegisterComponentNavigations(originalIndex.ToString(), navigationNodes?.ToArray());

        }
        catch (Exception ex)
        {
            logger?.Log("PublishCandidateViewModel Load error", ex);
        }
    }

    /// <summary>
    /// Builds the row label from the first node only. A DocumentNode resolves to a container path
    /// or name. Snippets and script components get fixed text, and any other node type is "unnamed
    /// component".
    /// </summary>
    public string FilePath
    {
        get
        {
            var firstNode = Cand.Nodes.FirstOrDefault();

            var containerNodes = firstNode?.ParentContainers;

            if (firstNode == null)
            {
                return null;
            }
            else if (firstNode is DocumentNode)
            {
                // A document node with no parents, or with only null parents, and no file path of
                // its own is labelled "unnamed". If it has a file path, it falls through to the
                // container logic below.
                var allContainersAreNull = containerNodes.All(n => n == null);
                if (allContainersAreNull || !containerNodes.Any())
                {
                    if (string.IsNullOrEmpty(((DocumentNode)firstNode)?.FilePath))
                    {
                        return string.IsNullOrEmpty(((DocumentNode)firstNode)?.FilePath) ? "unnamed" : Cand.Nodes.FirstOrDefault().ParentContainers.FirstOrDefault().DisplayName;
                    }
                }

                // Across all nodes, the first externalised container's FilePath wins. Otherwise
                // the first non-externalised DisplayName is used. With no containers at all, the
                // node's own FilePath is returned.
                var allParentContainers = Cand.Nodes?.SelectMany(n => n.ParentContainers);

                var parentContainers = allParentContainers?.Where(pc => pc.IsExternalised)?.Distinct()?.ToList();

                var remainingParents = allParentContainers?.Except(parentContainers)?.ToList();

                if (allParentContainers != null && allParentContainers.Any())
                {
                    if (parentContainers != null && parentContainers.Any())
                        return parentContainers.FirstOrDefault().FilePath;
                    else if (remainingParents != null && remainingParents.Any())
                        return remainingParents.FirstOrDefault().DisplayName;

                    return allParentContainers.FirstOrDefault().DocumentNode.DisplayName;
                }
                else
                    return ((DocumentNode)firstNode).FilePath;
            }
            else if (firstNode is DocumentNodeForSnippet)
                return Cand.PublishType == PublishType.New || Cand.PublishType == PublishType.None ? "Potential snippet" : "snippet";
            else if (firstNode is DocumentNodeForScriptComponent)
            {
                switch (((DocumentNodeForScriptComponent)firstNode).ContentFormat)
                {
                    case ContentFormat.CSharp:
                        return "C# script component";
                    case ContentFormat.IronPython:
                        return "IronPython script component";
                    case ContentFormat.Python3:
                        return "Python 3 script component";
                    default:
                        return "Unknown script component";
                }
                    
            }
            else
                return "unnamed component";
        }
    }

    public string PublishTypeIconText => Cand.PublishType == PublishType.None ? "" : Cand.PublishType.ToString();
    public PublishType PubType => Cand.PublishType;
    /// <summary>
    /// The row shows if its single category, changed, potential snippet or unchanged, is enabled by
    /// the matching display flag kept in the base class.
    /// </summary>
    public override Visibility Visibility => (Changed && displayChanged) || (IsPotentialSnippet && displayPotentialSnippets) || (Unchanged && displayUnchanged) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Follows the row's visibility, but hides for candidates with no publish type or with a
    /// completed publish.
    /// </summary>
    public Visibility IconVisibility => Cand.PublishType != PublishType.None && Cand.PublishProgress != PublishProgress.Completed ? Visibility : Visibility.Collapsed;
    /// <summary>
    /// Visible when at least one node has a parent container.
    /// </summary>
    public Visibility NamesOnCanvasVisibility => !Cand.Nodes.All(n => n.ParentContainers == null || !n.ParentContainers.Any()) ? Visibility.Visible : Visibility.Collapsed;

    public string RepoUrl => Cand.NewUrl;
    /// <summary>
    /// Gathers the distinct display names of the containers and strips their decorations. "[Edit:
    /// Beam*]" first loses the asterisk, giving "[Edit: Beam]", then the prefix, giving "Beam]",
    /// then the final bracket, giving "Beam".
    /// </summary>
    public string DisplayNames
    {
        get
        {
            var names = new HashSet<string>();
            foreach (var n in Cand.Nodes)
            {
                if (n.ParentContainers != null && n.ParentContainers.Any())
                {
                    foreach (var pc in n.ParentContainers)
                        names.Add(pc.DisplayName);
                }
            }

            // The [Edit: and the trailing *] need to be removed from the string
            var namesList = names.ToList();
            // Duplicates are removed before stripping, so "Beam" and "Beam*" both end up as "Beam"
            // on two lines. A trailing "]" is removed even when there is no prefix.
            for (int i = 0; i < namesList.Count; i++)
            {
                namesList[i] = namesList[i].Replace("*", "");
                if (namesList[i].StartsWith("[Edit: "))
                {
                    namesList[i] = namesList[i].Substring("[Edit: ".Length);
                }
                if (namesList[i].EndsWith("]"))
                {
                    namesList[i] = namesList[i].Substring(0, namesList[i].Length - 1); // removing the last bracket
                }
            }

            return string.Join("\n", namesList);
        }

    }
    
    /// <summary>
    /// Edits whichever metadata TopLineMetaData selects. The setter does nothing when that metadata
    /// is null.
    /// </summary>
    public string TopLineName
    {
        get
        {
            return TopLineMetaData == null ? "" : TopLineMetaData.Name;
        }
        set
        {
            if (TopLineMetaData != null && TopLineMetaData.Name != value)
            {
                TopLineMetaData.Name = value;
                OnPropertyChanged(nameof(TopLineName));
            }
        }
    }
    /// <summary>
    /// Only a New candidate that has not started, or has errored, can be renamed, and only once
    /// library data has arrived.
    /// </summary>
    public bool TopLineNameEditable => Cand.PublishType == PublishType.New && (Cand.PublishProgress == PublishProgress.NotStarted || Cand.PublishProgress == PublishProgress.Errored) ? repoDataRetrieved : false;
    public bool BottomLineNameEditable => repoDataRetrieved;
    /// <summary>
    /// The uniqueness check is not rerun here. It runs when CheckName is called, for example
    /// through CheckNameCommand.
    /// </summary>
    public string BottomLineName
    {
        get
        {
            return Cand.NewMetaData == null ? null : Cand.NewMetaData.Name;
        }
        set
        {
            if (Cand.NewMetaData != null && Cand.NewMetaData.Name != value)
            {
                Cand.NewMetaData.Name = value;
                OnPropertyChanged(nameof(BottomLineName));
            }
        }
    }

    /// <summary>
    /// The path and lineage rows depend on detailsExpanded, so each of them is re-notified when it
    /// changes.
    /// </summary>
    public bool DetailsExpanded
    {
        get
        {
            return detailsExpanded;
        }
        set
        {
            detailsExpanded = value;
            OnPropertyChanged(nameof(DetailsExpanded));
            OnPropertyChanged(nameof(NestedPathRowVisibility));
            OnPropertyChanged(nameof(NestedPaths));
            OnPropertyChanged(nameof(LineageRowVisibility));
            OnPropertyChanged(nameof(Lineage));
        }
    }
    public Visibility DetailsButtonVisibility => !HasNestedPaths && !HasLineage ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// No navigation targets give empty text. One target gives "Locate  &gt;". Two or more give
    /// "Next Location  &gt;", and the left button appears only in that case.
    /// </summary>
    public string RightLocationButtonText => cp == null || cp.GetNumNavigations(originalIndex.ToString()) == 0 ? "" : (cp.GetNumNavigations(originalIndex.ToString()) == 1 ? "Locate" : "Next Location") + "  >";
    public Visibility LeftLocationButtonVisibility => cp == null || cp.GetNumNavigations(originalIndex.ToString()) == 0 || cp.GetNumNavigations(originalIndex.ToString()) == 1 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RightLocationButtonVisibility => cp == null || cp.GetNumNavigations(originalIndex.ToString()) == 0 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The count appears only when it is above one, so 3 targets show "(3)" and 1 target shows
    /// nothing.
    /// </summary>
    public string NumInSet
    {
        get
        {
            var numNavigations = cp.GetNumNavigations(originalIndex.ToString());
            return numNavigations > 1 ? $"({numNavigations})" : "";
        }
    }

    /// <summary>
    /// One traversal gives "Nested path". Any other count gives "Nested paths".
    /// </summary>
    public string NestedPathLabelText => !HasNestedPaths ? null : "Nested path" + (Traversals.Count == 1 ? "" : "s");
    public Visibility NestedPathRowVisibility => !HasNestedPaths || !detailsExpanded ? Visibility.Collapsed : Visibility.Visible;
    public string NestedPaths => !HasNestedPaths ? null : string.Join("\n", Traversals);
    public Visibility LineageRowVisibility => !HasLineage || !detailsExpanded ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// One line per lineage entry, for example "Truss version 3".
    /// </summary>
    public string Lineage => !HasLineage ? null : string.Join("\n", Cand.NewMetaData.Lineage.Select(l => $"{l.Name} version {l.Version}"));
    
    /// <summary>
    /// Reads "Version to be created" while a New or Update publish is pending. Forks, None and
    /// completed publishes read "Version".
    /// </summary>
    public string VersionTopLineFieldText => Cand.PublishType != PublishType.Fork && Cand.PublishType != PublishType.None && Cand.PublishProgress != PublishProgress.Completed ? "Version to be created" : "Version";
    public Visibility ForkVisibility => Cand.PublishType != PublishType.Fork || Cand.PublishProgress == PublishProgress.Completed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NotForkVisibility => ForkVisibility.Not();
    /// <summary>
    /// Shows 0 when the chosen metadata is missing.
    /// </summary>
    public int TopLineVersion => TopLineMetaData == null ? 0 : TopLineMetaData.Version;
    public int BottomLineVersion => Cand.NewMetaData == null ? 0 : Cand.NewMetaData.Version;
    public bool NoteEditable => Cand.PublishType != PublishType.None && Cand.PublishProgress == PublishProgress.NotStarted;
    public Visibility AuthorDateTimeVisiblity => PubType == PublishType.Fork ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Converts the UTC timestamp to local time and formats it with the current culture. It returns
    /// null when there is no latest metadata.
    /// </summary>
    public string AuthorDateTimeSummary
    {
        get
        {
            if (Cand.LatestMetaData == null)
            {
                return null;
            }
            CultureInfo currentCI = CultureInfo.CurrentCulture;
            return $"by {Cand.LatestMetaData.Author}, " + Cand.LatestMetaData.DateTimeUtc.ToLocalTime().ToString(currentCI);
        }
    }
    public Visibility TagsEntryVisibility => Cand.PublishType != PublishType.None && Cand.PublishProgress != PublishProgress.Completed ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Assigning a new collection also rebuilds originalLibraryTags from it, without its first
    /// entry. Any later assignment, including those in RemoveTag and UpsertRepoInfo, resets that
    /// set too.
    /// </summary>
    public ObservableCollection<string> RepoTags
    {
        get
        {
            return repoTags;
        }
        set
        {
            if (value != repoTags)
            {
                repoTags = value;
                originalLibraryTags = new HashSet<string>(value.Skip(1));
                OnPropertyChanged("RepoTags");
            }
        }
    }
    public ObservableCollection<string> Tags { get; set; }
    public string CurrentTag
    {
        get
        {
            return currentTag;
        }
        set
        {
            if (value != currentTag)
            {
                currentTag = value;
                OnPropertyChanged(nameof(CurrentTag));
            }
        }
    }
    public bool EnableTags => repoDataRetrieved;
    public ObservableCollection<LocationDropDownItem> LocationInfo
    {
        get
        {
            return locationInfo;
        }
        set
        {
            locationInfo = value;
            OnPropertyChanged(nameof(LocationInfo));
        }
    }
    public string CheckNameResult
    {
        get
        {
            return checkNameResult;
        }
        set
        {
            checkNameResult = value;
            OnPropertyChanged(nameof(CheckNameResult));
        }
    }
    public string SelectedLocationUrl
    {
        get
        {
            return Cand.NewUrl;
        }
        set
        {
            Cand.NewUrl = value;
            // Matches ignoring case against the constructor's unsorted snapshot. On a match, the
            // author becomes the login of that location's auth context.
            var l = locations?.Where(l => l != null).FirstOrDefault(l => l.LocationId.Equals(value, StringComparison.InvariantCultureIgnoreCase));
            if (l != null && Cand.NewMetaData != null)
                Cand.NewMetaData.Author = l.AuthContext.UserInfo.Login;
            OnPropertyChanged(nameof(SelectedLocationUrl));
        }
    }
    /// <summary>
    /// The target repository can be chosen only for New or Fork candidates that have not started or
    /// that errored.
    /// </summary>
    public bool RepoUrlsEnabled => (Cand.PublishType == PublishType.New || Cand.PublishType == PublishType.Fork) && (Cand.PublishProgress == PublishProgress.NotStarted || Cand.PublishProgress == PublishProgress.Errored);
    public Visibility NoteVisibility => TopLineMetaData != null && Cand.PublishType != PublishType.None ? Visibility.Visible : Visibility.Collapsed;
    public string Note
    {
        get => TopLineMetaData?.Note;
        set
        {
            if (TopLineMetaData == null)
            {
                return;
            }
            TopLineMetaData.Note = value;
            OnPropertyChanged(nameof(Note));
        }
    }
    public Visibility PublishVisibility => Cand.PublishType != PublishType.None && (Cand.PublishProgress == PublishProgress.NotStarted || Cand.PublishProgress == PublishProgress.Errored) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Publishing needs library data and, when new metadata exists, a unique name. If there are
    /// downstream candidates, it stays blocked while any of them that are still unpublished list
    /// externalised file paths.
    /// </summary>
    public bool PublishEnabled
    {
        get
        {
            var dependentHasNoUrl = (Cand.Downstream?.Count ?? 0) != 0;
            // dependentHasNoUrl is true whenever Downstream is non-empty. The file path scan runs
            // only in that case.
            var hasDependentFilePaths = dependentHasNoUrl ? GetDependentFilePaths()?.Any() == true : false;
            var repoExists = Cand.NewMetaData == null || (repoDataRetrieved && uniqueName);
            var result = repoDataRetrieved && repoExists && (!dependentHasNoUrl || !hasDependentFilePaths);

            return result;
        }
    }
    /// <summary>
    /// The first match wins. An errored run shows its log, then pending dependents are reported,
    /// then a taken name for New or Fork. Otherwise the text is empty.
    /// </summary>
    public string PublishButtonExplanation
    {
        get
        {
            if (Cand.PublishProgress == PublishProgress.Errored && !string.IsNullOrEmpty(publishLog))
            {
                return publishLog;
            }
            else if (!PublishEnabled && Dependents != null && Dependents.Count > 0)
            {
                return $"There are {Dependents.Count} clusters below which need to be published first. Hover for details.";
            }
            else if (Cand.PublishType == PublishType.New || Cand.PublishType == PublishType.Fork)
            {
                if (repoDataRetrieved && !uniqueName)
                {
                    return "The name is already taken in the library. Please choose another name.";
                }
            }

            return "";
        }
    }
    public string PublishButtonExplanationToolTip => Dependents == null ? "" : string.Join("\n", Dependents);
    /// <summary>
    /// For a candidate that has a publish type and is neither completed nor errored, this relies on
    /// Not() to flip PublishVisibility. That PublishVisibility is Visible only in the NotStarted
    /// and Errored states.
    /// </summary>
    public Visibility PublishProgressExplanationVisibility =>
        Cand.PublishType != PublishType.None &&
        Cand.PublishProgress != PublishProgress.Completed &&
        Cand.PublishProgress != PublishProgress.Errored
        ? PublishVisibility.Not()
        : Visibility.Collapsed;

    /// <summary>
    /// Repeats the progress checks on top of the explanation's visibility, so it shows exactly when
    /// the explanation shows.
    /// </summary>
    public Visibility PublishProgressBoxVisibility =>
        PublishProgressExplanationVisibility == Visibility.Visible &&
        Cand.PublishProgress != PublishProgress.Completed &&
        Cand.PublishProgress != PublishProgress.Errored
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string PublishLog
    {
        get => publishLog;
        set
        {
            if (value != publishLog)
            {
                publishLog = value;
                OnPropertyChanged(nameof(PublishLog));
            }
        }
    }
    /// <summary>
    /// Display information about a component that already has a repo (no publishing!)
    /// </summary>
    public string ExistingRepoUrl
    {
        get
        {
            if (string.IsNullOrEmpty(Cand.ExistingRepoUrl))
                return null;

            // Joins the first two items of the parsed tuple with "/".
            var parts = Shared.Helper.ParseRepoUrl(Cand.ExistingRepoUrl);
            return $"{parts.Item1}/{parts.Item2}";
        }
    }
    /// <summary>
    /// The conversion buttons appear only while the publish button is shown and the candidate
    /// allows the conversion.
    /// </summary>
    public Visibility ConvertToUpdateVisibility => PublishVisibility != Visibility.Visible || !Cand.CanConvertToUpdate ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ConvertToForkVisibility => PublishVisibility != Visibility.Visible || !Cand.CanConvertToFork ? Visibility.Collapsed : Visibility.Visible;

    public ICommand RemoveTagCommand { get; }
    public ICommand AddTagCommand { get; }
    public ICommand PreviousLocationCommand { get; }
    public ICommand NextLocationCommand { get; }
    public ICommand PublishCommand { get; }
    public ICommand CheckNameCommand { get; }
    public ICommand ConvertToUpdateCommand { get; }

    public ICommand ConvertToForkCommand { get; }

    public int OriginalIndex => originalIndex;

    /// <summary>
    /// False as soon as the first node has a revision. Otherwise it is true when every node is a
    /// snippet node, which includes an empty node list. A null node list gives false.
    /// </summary>
    public bool AllNodesArePotentialSnippets => ExampleRevision == null ? (Cand?.Nodes?.All(n => n is DocumentNodeForSnippet) ?? false) : false;

    public override Revision ExampleRevision =>
        Cand
        ?.Nodes
        ?.FirstOrDefault()
        ?.Revision;
    /// <summary>
    /// Revisions of the first node's descendant document nodes, with null revisions skipped.
    /// </summary>
    public List<Revision> ExampleNestedRevisions =>
        Cand?.Nodes?.FirstOrDefault() 
        ?.DescendantDocumentNodes
        ?.Select(dn => dn.Revision)
        ?.Where(r=> r != null)
        ?.ToList();

    public override string DescriptionMarkdown => Cand?.LatestDescriptionMarkdown;

    /// <summary>
    /// IconVisibility is derived from Visibility, so it is re-notified along with it.
    /// </summary>
    public override void UpdateVisibility(bool displayChanged, bool displayPotentialSnippets, bool displayUnchanged)
    {
        base.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
        OnPropertyChanged(nameof(IconVisibility));
    }

    /// <summary>
    /// A candidate counts as modified if any node or descendant is modified, or if it already has a
    /// publish type.
    /// </summary>
    bool isModifiedOrHasModifiedDescendants => Cand.Nodes.Any(n => n.IsModified || n.HasModifiedDescendants) || Cand.PublishType != PublishType.None;
    /// <summary>
    /// A modified candidate made only of snippets counts as Changed only at top level. Nested,
    /// unmodified snippet-only candidates fall into IsPotentialSnippet. Completed publishes are
    /// neither.
    /// </summary>
    public bool Changed => isModifiedOrHasModifiedDescendants && (!AllNodesArePotentialSnippets || isTopLevelCandidate) && Cand.PublishProgress != PublishProgress.Completed;
    public bool IsPotentialSnippet => !Changed && AllNodesArePotentialSnippets && !isTopLevelCandidate && Cand.PublishProgress != PublishProgress.Completed;
    public bool Unchanged => !Changed && !IsPotentialSnippet;
    private bool HasNestedPaths => Cand.Nodes.Any(dn => dn.ParentContainers != null && dn.ParentContainers.Any());
    private bool HasLineage => Cand.NewMetaData?.Lineage?.Count > 0;

    /// <summary>
    /// &amp;&amp; binds tighter than ||. None candidates and unfinished forks show the latest
    /// metadata on the top line, and every other case shows the new metadata.
    /// </summary>
    private MetaData TopLineMetaData => Cand.PublishType == PublishType.Fork && Cand.PublishProgress != PublishProgress.Completed || Cand.PublishType == PublishType.None ? Cand.LatestMetaData : Cand.NewMetaData;

    List<string> Traversals
    {
        get
        {
            // Takes the non-empty traversals of all parent containers and deduplicates them with
            // GetDistinct. Each traversal is joined with " → " and the strings are deduplicated
            // again. The result is null when nothing remains.
            var distinctTraversals = Cand.Nodes.SelectMany(n => n.ParentContainers?.SelectMany(pc => pc.Traversals).Where(t => t != null && t.Any())).GetDistinct();
            if (!distinctTraversals.Any())
                return null;
            return distinctTraversals.Select(l => String.Join(" → ", l))?.Distinct()?.ToList();
        }
    }
    List<string> Dependents => GetDependentFilePaths();

    /// <summary>
    /// Keeps downstream candidates that have nodes, have a publish type and are not completed. It
    /// returns the distinct non-empty file paths of their externalised parent containers, or null
    /// when Downstream is null.
    /// </summary>
    List<string> GetDependentFilePaths()
    {
        var uploadablePrereqs = Cand.Downstream?
            .Where(c =>
                (c?.Nodes?.Any() == true) &&
                c.PublishType != PublishType.None &&
                c.PublishProgress != PublishProgress.Completed
            );

        var remoteDependents = uploadablePrereqs?.SelectMany(c => c.Nodes.SelectMany(n => n.ParentContainers.Where(pc => pc.IsExternalised))).Select(pc => pc.FilePath);
        
        return remoteDependents?.Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
    }

    /// <summary>
    /// Conversion changes PublishType, which changes the name rule in CheckName and many derived
    /// properties. Because of that, every binding is refreshed afterwards.
    /// </summary>
    void ConvertToUpdate()
    {
        Cand.ConvertToUpdate();
        CheckName();
        NotifyAllPropertiesChanged();
    }

    void ConvertToFork()
    {
        Cand.ConvertToFork();
        CheckName();
        NotifyAllPropertiesChanged();
    }

    public void RefreshPublishRow() => NotifyAllPropertiesChanged();

    /// <summary>
    /// Uses reflection on the runtime type, so inherited and newly added public properties are
    /// included. Private properties such as Traversals raise nothing of their own.
    /// </summary>
    public void NotifyAllPropertiesChanged()
    {
        // Get all public instance properties of the view model
        var viewModelProperties = this.GetType().GetProperties();

        // Iterate over each property and raise a PropertyChanged event using OnPropertyChanged
        foreach (var property in viewModelProperties)
        {
            OnPropertyChanged(property.Name);
        }
    }

    public void SetConnectionSummary(string value) => CheckNameResult = value;
    /// <summary>
    /// Prefers the slug of the new metadata and falls back to the latest metadata.
    /// </summary>
    public string GetSlug() => Cand?.NewMetaData != null ? Cand.NewMetaData.Slug : Cand?.LatestMetaData.Slug;

    /// <summary>
    /// Null arguments keep the existing tags or slugs. repoDataRetrieved becomes true even when
    /// both are null, and the name is then checked against the current slugs.
    /// </summary>
    public void SetRepoInfo(HashSet<string> slugs, IEnumerable<string> tags)
    {
        if (tags != null)
        {
            RepoTags = new ObservableCollection<string>(tags);
        }
        if (slugs != null)
        {
            this.librarySlugs = slugs;
        }
        repoDataRetrieved = true;
        OnPropertyChanged(nameof(BottomLineNameEditable));
        OnPropertyChanged(nameof(TopLineNameEditable));
        OnPropertyChanged(nameof(EnableTags));
        CheckName();
    }

    /// <summary>
    /// Does nothing without a slug and at least one tag. Otherwise it adds the slug and merges the
    /// tags without duplicates, sorted with the default string comparer, then rechecks the name.
    /// </summary>
    public void UpsertRepoInfo(string justPublishedNewSlug, IEnumerable<string> justPublishedTags)
    {
        if (string.IsNullOrEmpty(justPublishedNewSlug) || justPublishedTags == null || !justPublishedTags.Any())
            return;

        if(!librarySlugs.Contains(justPublishedNewSlug))
            librarySlugs.Add(justPublishedNewSlug);

        if(RepoTags == null)
        {
            RepoTags = new ObservableCollection<string>(justPublishedTags.OrderBy(t=>t));
        }
        else
        {
            var newRepoTags = new HashSet<string>(RepoTags);
            foreach (var tag in justPublishedTags)
            {
                if(!newRepoTags.Contains(tag))
                    newRepoTags.Add(tag);
            }

            RepoTags = new ObservableCollection<string>(newRepoTags.OrderBy(t => t));
        }

        OnPropertyChanged(nameof(RepoTags));
        this.CheckName();
    }

    /// <summary>
    /// Runs only when the new metadata has a name. New and Fork need a slug that is not in the
    /// library, Update is always unique, and other types keep the previous uniqueName. A taken slug
    /// disables PublishEnabled and shows the "already taken" text.
    /// </summary>
    void CheckName()
    {
        if (Cand.NewMetaData != null && !string.IsNullOrEmpty(Cand.NewMetaData.Name))
        {
            if (Cand.PublishType == PublishType.New || Cand.PublishType == PublishType.Fork)
            {
                var slug = Cand.NewMetaData.Name.ToSlug();
                uniqueName = !librarySlugs.Contains(slug);
            }
            else if (Cand.PublishType == PublishType.Update)
            {
                uniqueName = true;
            }

            OnPropertyChanged(nameof(PublishButtonExplanation));
            OnPropertyChanged(nameof(PublishEnabled));
        }
    }

    /// <summary>
    /// Yields first, so the command returns before the publish begins.
    /// </summary>
    async Task Publish(int index)
    {
        await Task.Yield();

        var updateLogOnUi = new Action<string>(l =>
        {
            PublishLog = l;
            OnPropertyChanged(nameof(PublishVisibility));
            OnPropertyChanged(nameof(PublishProgressBoxVisibility));
            OnPropertyChanged(nameof(PublishProgressExplanationVisibility));
            OnPropertyChanged(nameof(ConvertToUpdateVisibility));
            OnPropertyChanged(nameof(ConvertToForkVisibility));
        });

        // The context may log from another thread, so each line is marshalled to the UI thread.
        // There it updates PublishLog and the visibilities that follow progress.
        cc.LogCallback = (l) => Helper.RunOnUiThread(() => updateLogOnUi(l));

        // Published is raised only when the context reports success. The refresh and the parent
        // callback run in either case.
        if (await cc.Publish(index))
        {
            this.RaiseClusterPublished(index);
        }

        NotifyAllPropertiesChanged();

        await ParentPostPublishCallback(this);
    }

    /// <summary>
    /// Moves the positioner's cursor for this candidate's key, then lets the parent react to the
    /// move.
    /// </summary>
    private void NextLocation()
    {
        cp.NavigateToNext(originalIndex.ToString());
        ParentNaviationCallback();
    }

    private void PreviousLocation()
    {
        cp.NavigateToPrevious(originalIndex.ToString());
        ParentNaviationCallback();
    }

    /// <summary>
    /// Ignores empty tags, one-character tags and tags already present. An accepted tag is added to
    /// both tag lists, removed from the suggestions and cleared from the entry.
    /// </summary>
    private void AddTag()
    {
        if (string.IsNullOrEmpty(currentTag) || currentTag.Length < 2 || Tags.Contains(currentTag))
        {
            return;
        }

        Tags.Add(currentTag);
        if (Cand.NewMetaData != null)
        {
            if (Cand.NewMetaData.Tags == null)
            {
                Cand.NewMetaData.Tags = new List<string>();
            }

            Cand.NewMetaData.Tags.Add(CurrentTag);
        }
        if (RepoTags != null && RepoTags.Contains(currentTag))
        {
            RepoTags.Remove(currentTag);
        }

        CurrentTag = string.Empty;
    }

    /// <summary>
    /// Removes the tag from both lists. A tag that came from the library goes back into the
    /// suggestions, and the suggestions are re-sorted by assigning a new collection, which also
    /// rebuilds originalLibraryTags.
    /// </summary>
    private void RemoveTag(string tag)
    {
        Tags.Remove(tag);
        if (Cand.NewMetaData.Tags != null && Cand.NewMetaData.Tags.Contains(tag))
        {
            Cand.NewMetaData.Tags.Remove(tag);
        }

        if (originalLibraryTags != null && originalLibraryTags.Contains(tag))
        {
            repoTags.Add(tag);
            RepoTags = new ObservableCollection<string>(repoTags.OrderBy(x => x));
        }
    }
}
