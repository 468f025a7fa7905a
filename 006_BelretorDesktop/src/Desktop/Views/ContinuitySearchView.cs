/*
 * Builds and drives a panel for local continuity search: a query box, a mode choice, a context
 * picker, result cards, and a collapsible settings area for the optional embedding model and the
 * manuscript language. OpenAsync binds a library and a ContinuitySearchRuntime, subscribes to its
 * change events and loads chapter labels. Close undoes that binding, and OpenAsync calls it first,
 * so the view holds only one runtime at a time. Each asynchronous action records the owner counter
 * before it awaits and drops its outcome if Close or a newer open has bumped that counter.
 * RefreshState copies runtime state into button enablement and status text, and runtime events
 * post it to the UI thread.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>Optional, visible local continuity retrieval.</summary>
public sealed class ContinuitySearchView : UserControl {
	readonly TextBox query = new() { Name = "ContinuitySearchQuery", MaxLength = 16384 };
	readonly ComboBox mode = new() { Name = "ContinuitySearchMode", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
	readonly TextBox language = new() { Name = "ContinuitySearchLanguage", MaxLength = 20 };
	readonly Button find = new() { Name = "ContinuitySearchRun" };
	readonly Button cancel = new() { Name = "ContinuitySearchCancel" };
	readonly Button rebuild = new() { Name = "ContinuitySearchRebuild" };
	readonly Button download = new() { Name = "ContinuityModelDownload" };
	readonly Button retryModel = new() { Name = "ContinuityModelRetry" };
	readonly CheckBox enabled = new() { Name = "ContinuityModelEnabled" };
	readonly LiveStatusTextBlock status = new() { Name = "ContinuitySearchStatus", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
	readonly LiveStatusTextBlock modelStatus = new() { Name = "ContinuityModelStatus", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
	readonly LiveStatusTextBlock languageStatus = new() { Name = "ContinuityLanguageStatus", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
	readonly StackPanel results = new() { Name = "ContinuitySearchResults", Spacing = 12 };
	/// <summary>
	/// The owner field is a generation counter that every OpenAsync and Close increments. The
	/// refreshing flag marks programmatic updates so the enabled-checkbox handler ignores them. The
	/// opening flag stays true until the current OpenAsync finishes and keeps Search and Rebuild
	/// disabled.
	/// </summary>
	ContinuitySearchRuntime? runtime; ILocalLibrary? library; long owner; bool refreshing, opening;
	/// <summary>
	/// Maps chapter ids to "Book title · Chapter title" for evidence labels. The map is replaced as
	/// a whole rather than changed in place, so readers see either the old map or the complete new
	/// one.
	/// </summary>
	IReadOnlyDictionary<Guid, string> sourceLabels = new Dictionary<Guid, string>();
	/// <summary>
	/// Cancellation source of the running model download, or null when no download runs. While it
	/// is set, Download and Retry are disabled and Stop is enabled.
	/// </summary>
	CancellationTokenSource? delivery;
	public ContinuityContextPicker ContextPicker { get; } = new();
	/// <summary>
	/// Receives the resolved book id and the evidence to open. A false result, like a missing
	/// handler, makes the view report that the source changed or was removed.
	/// </summary>
	public Func<Guid,LocalAnalysisEvidence,Task<bool>>? OpenSource { get; set; }
	/// <summary>
	/// Receives the saved reference id and the hit kind, which is "reference" or "event".
	/// </summary>
	public Func<Guid,string,Task>? OpenReference { get; set; }
	public ContinuitySearchView() {
		LiveTranslation.Observe(this, RefreshPresentation);
		// The view gets its own name scope, and the listed controls are registered under their
		// Name values so lookups by those names resolve within this view.
		Name="ContinuitySearch"; var names=new NameScope(); NameScope.SetNameScope(this,names);
		foreach (Control item in new Control[]{query,mode,language,find,cancel,rebuild,download,retryModel,enabled,status,modelStatus,languageStatus,results}) names.Register(item.Name!,item);
		// The polite live setting lets assistive technology announce status changes without
		// interrupting the current announcement.
		foreach (LiveStatusTextBlock item in new[]{status,modelStatus,languageStatus}) item.SetValue(Avalonia.Automation.AutomationProperties.LiveSettingProperty,Avalonia.Automation.AutomationLiveSetting.Polite);
		LiveTranslation.SetPlaceholder(query,()=>L10n.T("Find a detail, relationship or passage…")); LiveTranslation.Name(query,()=>L10n.T("Continuity search query"));
		LiveTranslation.SetContent(find,()=>L10n.T("Search")); LiveTranslation.SetContent(cancel,()=>L10n.T("Stop search")); LiveTranslation.SetContent(rebuild,()=>L10n.T("Rebuild local index"));
		LiveTranslation.SetContent(enabled,()=>L10n.T("Use local semantic search")); LiveTranslation.SetContent(download,()=>L10n.T("Download local search model")); LiveTranslation.SetContent(retryModel,()=>L10n.T("Retry local model"));
		// Each Mode carries a fixed id sent to the controller and an English label that ToString
		// translates. Hybrid, the first entry, is preselected, and the language code starts as
		// "en".
		mode.ItemsSource=new[]{new Mode("hybrid","Hybrid search"),new Mode("lexical","Keyword search"),new Mode("semantic","Semantic search")}; mode.SelectedIndex=0; LiveTranslation.Name(mode,()=>L10n.T("Search mode")); language.Text="en"; LiveTranslation.Name(language,()=>L10n.T("Manuscript language code"));
		var context=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal}; foreach (var button in new[]{find,cancel,rebuild}) { button.Margin=new(0,0,8,8); context.Children.Add(button); }
		var modelActions=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal}; foreach (var button in new[]{download,retryModel}) { button.Margin=new(0,0,8,8); modelActions.Children.Add(button); }
		var panel=new StackPanel{Spacing=12,Margin=new(18)}; panel.Children.Add(LiveTranslation.Text(Label(L10n.T("Continuity search"),true),()=>L10n.T("Continuity search"))); panel.Children.Add(LiveTranslation.Text(Label(L10n.T("Search your local manuscript and eligible continuity. No account or agent is needed. Results support reading; they do not establish truth or complete book coverage."),false),()=>L10n.T("Search your local manuscript and eligible continuity. No account or agent is needed. Results support reading; they do not establish truth or complete book coverage.")));
		panel.Children.Add(query); panel.Children.Add(mode); panel.Children.Add(ContextPicker); panel.Children.Add(context); panel.Children.Add(status); panel.Children.Add(results);
		var optionalPanel=new StackPanel{Spacing=10}; var manifest=LocalEmbeddingModelManifest.E5Base; optionalPanel.Children.Add(LiveTranslation.Text(Label(L10n.T(manifest.Purpose),false),()=>L10n.T(manifest.Purpose))); optionalPanel.Children.Add(LiveTranslation.Text(Label(L10n.F("Optional download: {0:N0} bytes (about 284 MB). Model: multilingual-e5-base · MIT licence. This search runs on this Mac.",manifest.DownloadBytes),false),()=>L10n.F("Optional download: {0:N0} bytes (about 284 MB). Model: multilingual-e5-base · MIT licence. This search runs on this Mac.",manifest.DownloadBytes))); optionalPanel.Children.Add(Label(manifest.Attribution,false)); optionalPanel.Children.Add(enabled); optionalPanel.Children.Add(modelActions); optionalPanel.Children.Add(modelStatus); optionalPanel.Children.Add(LiveTranslation.Text(Label(L10n.T("Manuscript language code"),false),()=>L10n.T("Manuscript language code"))); optionalPanel.Children.Add(language); optionalPanel.Children.Add(languageStatus); optionalPanel.Children.Add(LiveTranslation.Text(Label(L10n.T("Retrieval was evaluated across the 24 EU interface languages. Irish and Maltese hard queries and long shared-background passages still miss some relevant sources. Agent language support is separate."),false),()=>L10n.T("Retrieval was evaluated across the 24 EU interface languages. Irish and Maltese hard queries and long shared-background passages still miss some relevant sources. Agent language support is separate."))); optionalPanel.Children.Add(LiveTranslation.Text(Label(L10n.T("Measured on Apple M1: about 758 MB peak process memory; warm query p95 880 ms on 400 sources. Background scheduling peaked at 181 ms, missing the 100 ms prototype target. Native input responsiveness remains a release check."),false),()=>L10n.T("Measured on Apple M1: about 758 MB peak process memory; warm query p95 880 ms on 400 sources. Background scheduling peaked at 181 ms, missing the 100 ms prototype target. Native input responsiveness remains a release check.")));
		var settings=new Expander{Name="ContinuitySearchSettings",Header=L10n.T("Local search settings"),Content=optionalPanel,HorizontalContentAlignment=Avalonia.Layout.HorizontalAlignment.Stretch}; names.Register(settings.Name!,LiveTranslation.Header(settings,()=>L10n.T("Local search settings"))); panel.Children.Add(settings);
		Content=new ScrollViewer{Content=panel,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
		// Stop cancels both the controller's query and any download. Download captures the runtime
		// and the generation first, and it writes progress only while the generation is unchanged.
		// Its finally block clears delivery only if delivery still points at this operation, so it
		// leaves alone a Close that already cleared it. The checkbox handler returns while
		// refreshing is set, so RefreshState writing IsChecked does not call EnableAsync.
		find.Click+=async(_,_)=>await SearchAsync(); cancel.Click+=(_,_)=>{runtime?.Controller.Cancel();delivery?.Cancel();LiveTranslation.SetText(status,()=>L10n.T("Search stopped."));RefreshState();}; rebuild.Click+=async(_,_)=>await GuardAsync(async()=>{if(runtime!=null){await runtime.Controller.RebuildAsync();await SearchAsync();}}); retryModel.Click+=async(_,_)=>await GuardAsync(async()=>{if(runtime!=null)await runtime.EnableAsync(true);RefreshState();}); download.Click+=async(_,_)=>await GuardAsync(async()=>{var r=runtime;if(r==null)return;using var operation=new CancellationTokenSource();delivery=operation;RefreshState();var generation=owner;try{await r.DownloadAsync(new Progress<long>(bytes=>{if(owner==generation)LiveTranslation.SetText(modelStatus,()=>L10n.F("Downloading local model: {0:N0} / {1:N0} bytes",bytes,r.Models.Manifest.DownloadBytes));}),operation.Token);}finally{if(delivery==operation)delivery=null;RefreshState();}}); enabled.IsCheckedChanged+=async(_,_)=>{if(refreshing||runtime is not{} r)return;await GuardAsync(async()=>await r.EnableAsync(enabled.IsChecked??false));RefreshState();}; language.TextChanged+=(_,_)=>RefreshLanguage();
		// A new context lens makes the shown results obsolete, so they are cleared instead of
		// staying on screen under the wrong context.
		ContextPicker.Changed+=()=>{runtime?.Controller.SetLens(ContextPicker.Lens);results.Children.Clear();RefreshState();};
	}

	void RefreshPresentation() {
		// Keeps refreshing set while the mode choices are relabelled and state is refreshed.
		// Afterwards it restores the earlier value instead of forcing false.
		var old=refreshing; refreshing=true;
		try { LiveTranslation.Choices(mode); RefreshState(); } finally { refreshing=old; }
	}

	public async Task OpenAsync(ILocalLibrary library,Guid series,Guid? book,ContinuitySearchRuntime runtime) {
		// Close first detaches the previous runtime. The new generation number identifies this
		// open, and Search and Rebuild stay disabled until it finishes.
		Close(); this.library=library; this.runtime=runtime; var generation=++owner; opening=true; LiveTranslation.SetText(status,()=>L10n.T("Opening continuity search…")); find.IsEnabled=rebuild.IsEnabled=false;
		// Subscribing before the awaits below means state changes raised during opening and
		// initialisation still reach RefreshState.
		runtime.Controller.Changed+=OnChanged; runtime.Embeddings.StateChanged+=OnChanged; runtime.Search.StateChanged+=OnChanged;
		// After each await, the open stops if Close or a later OpenAsync has taken over. The check
		// uses both the generation number and the runtime's identity.
		try { await runtime.Controller.OpenAsync(series,book); if(generation!=owner||this.runtime!=runtime)return; await ContextPicker.OpenAsync(library,series); if(generation!=owner||this.runtime!=runtime)return;
			// Labels every chapter of every book in the series. For example, book "Tides" with
			// chapter "Harbour" gives "Tides · Harbour". If a chapter id repeats, the last label
			// wins.
			var labels=new Dictionary<Guid,string>(); foreach(var loadedBook in (await library.ListBooksAsync()).Where(b=>b.SeriesId==series))foreach(var chapter in await library.ListChaptersAsync(loadedBook.Id))labels[chapter.Id]=$"{loadedBook.Title} · {chapter.Title}";
			if(generation!=owner||this.runtime!=runtime)return; sourceLabels=labels; await runtime.InitialiseAsync(); if(generation!=owner||this.runtime!=runtime)return;
		} finally { if(generation==owner&&this.runtime==runtime){opening=false;RefreshState();} }
	}

	/// <summary>
	/// Incrementing owner invalidates every pending continuation. Removing the handlers and
	/// cancelling the controller stop a closed view from reacting to, or waiting on, the old
	/// runtime.
	/// </summary>
	public void Close() {
		++owner; delivery?.Cancel(); delivery=null;
		if(runtime!=null){runtime.Controller.Changed-=OnChanged;runtime.Embeddings.StateChanged-=OnChanged;runtime.Search.StateChanged-=OnChanged;runtime.Controller.Cancel();}
		runtime=null; library=null; opening=false; sourceLabels=new Dictionary<Guid,string>(); results.Children.Clear(); status.Text=modelStatus.Text="";
	}
	/// <summary>
	/// Posts the refresh to the UI dispatcher, so events raised from any thread touch controls only
	/// on the UI thread.
	/// </summary>
	void OnChanged()=>Avalonia.Threading.Dispatcher.UIThread.Post(RefreshState);

	void RefreshState() {
		// Does nothing while no runtime is bound. The refreshing flag is held while IsChecked is
		// written below, so the checkbox handler skips that change.
		if(runtime is not{} r)return; refreshing=true;
		try {
			// Download is offered only while no download runs and the model availability is not
			// "ready". Retry needs only that no download runs. Stop is enabled while the
			// controller is busy or a download runs.
			enabled.IsChecked=r.Preferences.Enabled; find.IsEnabled=!opening&&!r.Controller.IsBusy; rebuild.IsEnabled=!opening&&!r.Controller.IsBusy; cancel.IsEnabled=r.Controller.IsBusy||delivery!=null; download.IsEnabled=delivery==null&&r.ModelAvailability!="ready"; retryModel.IsEnabled=delivery==null;
			// Status priority: the opening message first, then the last result's mode and status,
			// then the controller's plain status.
			LiveTranslation.SetText(status,()=>opening?L10n.T("Opening continuity search…"):r.Controller.Result is{} result?ModeLabel(result.Mode)+" · "+StatusLabel(result.Status):StatusLabel(r.Controller.Status));
			// A loaded embedding identity shows as Ready. Files marked "ready" without an identity
			// show as disabled with files available. Any other availability goes through
			// ModelLabel.
			LiveTranslation.SetText(modelStatus,()=>L10n.F("Local model: {0} · Index: {1}",r.Embeddings.Identity!=null?L10n.T("Ready"):r.ModelAvailability=="ready"?L10n.T("Disabled · model files available on this Mac"):ModelLabel(r.ModelAvailability),IndexLabel(r.Search.IndexingStatus)));
			RefreshLanguage();
		} finally { refreshing=false; }
	}
	void RefreshLanguage() {
		// Normalises the input before lookup. " EN " becomes "en" and counts as evaluated, while
		// "en-GB" is not in the list and shows as unverified.
		var code=(language.Text??"").Trim().ToLowerInvariant();
		string[] evaluated=["bg","hr","cs","da","nl","en","et","fi","fr","de","el","hu","ga","it","lv","lt","mt","pl","pt","ro","sk","sl","es","sv"];
		LiveTranslation.SetText(languageStatus,()=>L10n.T(evaluated.Contains(code)?"Evaluated manuscript language. Quality varies; inspect exact sources.":"Unverified manuscript language. Search quality has not been measured for this language."));
	}
	/// <summary>
	/// Runs through GuardAsync, returns early while opening or unbound, and clears the previous
	/// cards before querying.
	/// </summary>
	public async Task SearchAsync() => await GuardAsync(async()=>{
		if(opening||runtime is not{} r)return; var generation=owner; results.Children.Clear();
		// A missing mode selection falls back to "hybrid". The result is discarded if the view was
		// closed or reopened during the query.
		var result=await r.Controller.QueryAsync(query.Text??"",(mode.SelectedItem as Mode)?.Id??"hybrid"); if(generation!=owner||runtime!=r)return;
		LiveTranslation.SetText(status,()=>L10n.T(result.Mode=="lexical"?"Keyword search":result.Mode=="semantic"?"Semantic search":"Hybrid search")+" · "+StatusLabel(result.Status));
		foreach(var hit in result.Hits){var row=new StackPanel{Spacing=7};
			// Unrecognised decision or truth values fall back to "Unconfirmed evidence" and
			// "Unknown knowledge".
			string decision=hit.Projection.AuthorDecision switch{"confirmed"=>"Author confirmed","corrected"=>"Author corrected","rejected"=>"Author rejected",_=>"Unconfirmed evidence"}; string truth=hit.Projection.Truth switch{"world"=>"World truth","belief"=>"Character belief","reveal"=>"Reveal","inference"=>"Inference",_=>"Unknown knowledge"};
			row.Children.Add(LiveTranslation.Text(Label(L10n.T(decision)+" · "+L10n.T(truth),false),()=>L10n.T(decision)+" · "+L10n.T(truth)));
			row.Children.Add(new SelectableTextBlock{Text=hit.Projection.Text,TextWrapping=Avalonia.Media.TextWrapping.Wrap});
			// Evidence from chapters missing in the label map is shown as "Historical source", and
			// the quote appears only when it differs from the projection text. The open button
			// rechecks the generation before and after resolving the book. A null book, a missing
			// handler or a false result all report the source as changed.
			foreach(var evidence in hit.Projection.Evidence){row.Children.Add(LiveTranslation.Text(Label(sourceLabels.GetValueOrDefault(evidence.ChapterId)??L10n.T("Historical source"),false),()=>sourceLabels.GetValueOrDefault(evidence.ChapterId)??L10n.T("Historical source"))); if(evidence.Quote!=hit.Projection.Text)row.Children.Add(Label("“"+evidence.Quote+"”",false)); var open=LiveTranslation.Content(new Button{Name="ContinuitySearchOpenSource",Content=L10n.T("Open exact source")},()=>L10n.T("Open exact source")); open.Click+=async(_,_)=>await GuardAsync(async()=>{if(generation!=owner||runtime!=r)return;var sourceBook=await r.Controller.SourceBookAsync(evidence);if(generation!=owner||runtime!=r)return;if(sourceBook is not{} bookId||OpenSource==null||!await OpenSource(bookId,evidence))LiveTranslation.SetText(status,()=>L10n.T("This source changed or was removed. The original quotation is retained."));});row.Children.Add(open);}
			// The reference button appears only for hits with a ReferenceId and kind "reference"
			// or "event". A click opens the reference only while the generation is unchanged and
			// the controller reports its results as current; otherwise the click does nothing.
			if(hit.ReferenceId is{} id&&(hit.Kind=="reference"||hit.Kind=="event")){var reference=LiveTranslation.Content(new Button{Name="ContinuitySearchOpenReference",Content=L10n.T("Open saved reference")},()=>L10n.T("Open saved reference"));reference.Click+=async(_,_)=>await GuardAsync(async()=>{if(generation==owner&&await r.Controller.IsCurrentAsync()&&OpenReference!=null)await OpenReference(id,hit.Kind);});row.Children.Add(reference);}
			results.Children.Add(new Border{Classes={"settingsCard"},Padding=new(12),Child=row});
		}
		// An empty hit list still gets a visible message, so the results area never stays blank
		// after a completed search.
		if(result.Hits.Count==0)results.Children.Add(LiveTranslation.Text(Label(L10n.T("No eligible results. Check your context, try different words, or rebuild the local index."),false),()=>L10n.T("No eligible results. Check your context, try different words, or rebuild the local index.")));
	});
	/// <summary>
	/// Cancellation shows "Search stopped.", and any other exception shows the localised error.
	/// Either message is written only if the generation is unchanged, so a closed session cannot
	/// overwrite new status. Exceptions are not rethrown to the caller.
	/// </summary>
	async Task GuardAsync(Func<Task> action){var generation=owner;try{await action();}catch(OperationCanceledException){if(generation==owner)LiveTranslation.SetText(status,()=>L10n.T("Search stopped."));}catch(Exception error){if(generation==owner)LiveTranslation.SetText(status,()=>L10n.Error(error).ToString());}}
	static string ModeLabel(string mode)=>L10n.T(mode=="lexical"?"Keyword search":mode=="semantic"?"Semantic search":"Hybrid search");
	/// <summary>
	/// Known status codes map to explanatory sentences. An unknown code is passed to L10n.T as its
	/// own key.
	/// </summary>
	static string StatusLabel(string status)=>L10n.T(status switch{"current"=>"Results use the current saved sources.","semantic-unavailable"=>"Semantic search unavailable. Keyword search remains available.","stale"=>"The source or context changed. Search again.","index-unavailable"=>"The local index needs repair. Choose Rebuild local index.",_=>status});
	/// <summary>
	/// Unrecognised availability values are passed to L10n.T unchanged.
	/// </summary>
	static string ModelLabel(string status)=>L10n.T(status switch{"ready"=>"Ready","missing"=>"Not downloaded","corrupt"=>"Missing or damaged; download or retry","disabled"=>"Disabled","unchecked"=>"Checking local model files…",_=>status});
	/// <summary>
	/// Unrecognised indexing values are passed to L10n.T unchanged.
	/// </summary>
	static string IndexLabel(string status)=>L10n.T(status switch{"idle"=>"Not indexing","indexing"=>"Indexing local sources…","failed"=>"Needs repair; rebuild the local index",_=>status});
	/// <summary>
	/// Titles use SemiBold and other labels Normal; all labels wrap.
	/// </summary>
	static TextBlock Label(string text,bool title=false)=>new(){Text=text,TextWrapping=Avalonia.Media.TextWrapping.Wrap,FontWeight=title?Avalonia.Media.FontWeight.SemiBold:Avalonia.Media.FontWeight.Normal};
	/// <summary>
	/// ToString is translated so the ComboBox shows the label in the current language while Id
	/// stays fixed.
	/// </summary>
	sealed record Mode(string Id,string Label){public override string ToString()=>L10n.T(Label);}
}
