/*
 * Builds preview screens from seeded in-memory project data, chosen by a name string. Screen maps
 * each name to a builder, and most builders follow the same pattern: start from Fixture.Model(),
 * change members, connectors, coding settings, sessions, uploads or chat, then wrap the result in
 * a ProjectView or a hand-built layout. Steps that need the view on screen, such as opening a
 * sheet, scrolling or attaching files, run from a Loaded handler. A local flag makes each handler
 * act only once, and some of them defer work through the dispatcher queue after a delay. Find
 * searches the visual tree for the ScrollViewer or ChatView those steps act on.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Core = Selvario.Core;
using static Selvario.Views.Ui;
using WConvert = System.Convert;
using Selvario.Core;
using Selvario.Views;

namespace Selvario;

/// Screens reached through light interaction — the preview window can't click.
/// Each one is the real widget opened on seeded data.
public static class ToolFixtures
{
	/// <summary>
	/// Parses a JSON literal and reads it into T through Json.Read with Json.Rows; a malformed
	/// literal throws from JsonNode.Parse, so every fixture string must be valid JSON.
	/// </summary>
	static T Row<T>( string json )
		=> Json.Read<T>( JsonNode.Parse( json )!, Json.Rows );

	/// <summary>
	/// Gives a UTC timestamp the given number of minutes before now, formatted by When.Iso, so
	/// relative ages stay the same whenever the preview runs. Fractions work too: Iso(9.9) and
	/// Iso(9.8) are 6 and 12 seconds apart.
	/// </summary>
	static string Iso( double minutesAgo )
		=> When.Iso( DateTimeOffset.UtcNow.AddMinutes( -minutesAgo ) );

	/// <summary>
	/// Unknown names return null. A "glyphs-" name must split into exactly three parts, so
	/// "glyphs-e000-e0ff" shows code points 0xE000 through 0xE0FF; more or fewer dashes fall
	/// through to null, and non-hex parts throw from Convert.ToInt32.
	/// </summary>
	public static UIElement? Screen( string name )
		=> name switch
		{
			"connectors" => Connectors( true ),
			// The connectors sheet scrolled to its end.
			"connectors-end" => Connectors( true, end: true ),
			// The custom-server form, previewed for a named server.
			"connectors-gitlab" => Connectors( true, form: "gitlab" ),
			// The connectors as a member without admin rights sees them.
			"connectors-member" => Connectors( false ),
			"coding" => Coding( true ),
			"coding-setup" => Coding( false ),
			// A project that has not linked a repository yet.
			"coding-norepo" => Coding( false, false ),
			// The coding sessions as they show on the story cards.
			"sessions" => Sessions(),
			"sessions-off" => Sessions( false ),
			// The sheet that starts a coding session on a story.
			"coding-start" => CodingStart(),
			"chat-uploads" => ChatUploads(),
			// The same composer mid-recording, with levels standing in for
			// the actual input.
			"chat-recording" => ChatUploads( recording: true ),
			_ when name.StartsWith( "glyphs-" )
				&& name.Split( '-' ) is [ _, var from, var to ]
				=> CodePoints( WConvert.ToInt32( from, 16 ), WConvert.ToInt32( to, 16 ) ),
			_ => null,
		};

	/// <summary>
	/// Five connectors that cover connected, pending and error statuses and several auth kinds.
	/// Only the first has sync enabled, and its synced_at of fifteen minutes ago is spliced into
	/// the raw literal by concatenation.
	/// </summary>
	static List<Connector> SampleConnectors() => new()
	{
		Row<Connector>( """{"id":"c1","project_id":"p1","provider":"atlassian","name":"Jira & Confluence","server_url":"https://mcp.atlassian.com/v1/mcp","auth":"oauth","status":"connected","error":null,"tools":[{"name":"getJiraIssue"},{"name":"createJiraIssue"}],"settings":{},"created_by":"me","owner_id":null,"sync_enabled":true,"sync_status":"idle","sync_error":null,"synced_at":""" + $"\"{Iso( 15 )}\"" + "}" ),
		Row<Connector>( """{"id":"c2","project_id":"p1","provider":"github","name":"GitHub","server_url":"https://api.githubcopilot.com/mcp/readonly","auth":"app","status":"connected","error":null,"tools":[],"settings":{"account":"acme"},"created_by":"tom","owner_id":null,"sync_enabled":false,"sync_status":"idle","sync_error":null,"synced_at":null}"""),
		Row<Connector>( """{"id":"c3","project_id":"p1","provider":"linear","name":"Linear","server_url":"https://mcp.linear.app/mcp","auth":"oauth","status":"pending","error":null,"tools":[],"settings":{},"created_by":"me","owner_id":null,"sync_enabled":false,"sync_status":"idle","sync_error":null,"synced_at":null}"""),
		Row<Connector>( """{"id":"c4","project_id":"p1","provider":"custom","name":"Billing API","server_url":"https://billing.acme.example/mcp","auth":"token","status":"error","error":"The server said 401.","tools":[],"settings":{},"created_by":"me","owner_id":null,"sync_enabled":false,"sync_status":"idle","sync_error":null,"synced_at":null}"""),
		// A connector the viewer owns personally.
		Row<Connector>( """{"id":"c5","project_id":"p1","provider":"figma-edit","name":"Figma editing","server_url":"https://figma-mcp.example/mcp","auth":"none","status":"connected","error":null,"tools":[{"name":"figma_execute"}],"settings":{},"created_by":"me","owner_id":"me","sync_enabled":false,"sync_status":"idle","sync_error":null,"synced_at":null}"""),
	};

	/// <summary>
	/// With admin false the viewer is demoted before the view is built. A form name opens the
	/// connector sheet directly instead of through ProjectSheets, and end controls the delayed
	/// scroll.
	/// </summary>
	static UIElement Connectors( bool admin, bool end = false, string? form = null )
	{
		var model = Fixture.Model();
		if( !admin )
		{
			// A member without admin rights.
			var me = model.Project.Members.First( m => m.PersonId == "me" );
			// Both the raw roles and the Admin flag are overwritten; the member stays in the list
			// with only the developer role. First throws if the fixture has no member with id
			// "me".
			me.RawRoles = new[] { "developer" };
			me.Admin = false;
		}

		// Marks the connectors store offline, then fills it directly with the sample rows.
		model.Connectors.Offline = true;
		model.Connectors.Show( SampleConnectors() );

		var view = new ProjectView( model, false, "brief", true );
		// Loaded can fire again when the view re-enters the tree; this flag keeps the sheet from
		// opening twice.
		var opened = false;
		view.Loaded += ( _, _ ) =>
		{
			if( opened )
				return;

			opened = true;
			if( form != null )
			{
				// Preview the form for a named server once the sheet is up.
				var sheet = new ConnectorsSheet( view );
				var previewed = false;
				// Attached before Open so the preview runs once the sheet itself is loaded,
				// guarded by its own flag.
				sheet.Loaded += ( _, _ ) =>
				{
					if( !previewed )
					{
						previewed = true;
						sheet.Preview( form, "https://gitlab.acme.example/acme/web" );
					}
				};
				sheet.Open( 680 );
				// Forcing end here means the form path always scrolls, but it stops 440 short of
				// the bottom instead of at it.
				end = true;
			}
			else
				ProjectSheets.Connectors( view );

			// Scroll the sheet to its end, or short of it when the form shows.
			if( end )
				view.DispatcherQueue.TryEnqueue( DispatcherQueuePriority.Low, async () =>
				{
					// Runs at low priority after 600 ms, so ScrollableHeight is read after the
					// sheet has had time to open.
					await Task.Delay( 600 );
					// The sheet just opened is the last child of the window root.
					var host = App.Window.Root.Children;
					// Assumes the window root has at least one child; the first ScrollViewer found
					// depth-first in the last child is used.
					var sheetScroll = Find<ScrollViewer>( host[host.Count - 1] );
					if( sheetScroll != null )
						sheetScroll.ChangeView( null, Math.Max( 0, sheetScroll.ScrollableHeight - ( form is null ? 0 : 440 ) ), null, true );
				} );
		};

		return view;
	}

	/// <summary>
	/// enabled decides whether a settings row exists (null when false), repo whether the connector
	/// list holds connector g1 or is empty, and sessions whether three sessions are shown. Story
	/// file s5 with an approved first version is added so session k3 has a story to point at.
	/// </summary>
	static ProjectModel CodingModel( bool enabled, bool repo = true, bool sessions = true )
	{
		var model = Fixture.Model();
		// The viewer as tech lead and developer.
		model.Project.Members.First( m => m.PersonId == "me" ).RawRoles = new[] { "tech-lead", "developer" };
		model.Files["s5"] = Row<FileRow>( """{"id":"s5","parent_id":"f-stories","name":"BO-5-saving-on-the-receipt.story","type":"file","kind":"markdown","doc_role":"story","story":{"key":"BO-5","status":"in_review","owner":"me","points":3,"sprint":1,"epic":"BO-1"}}""" );
		model.Versions["s5"] = [ new Core.Version { FileId = "s5", VersionNumber = 1, Status = "approved", Content = "# BO-5 · Saving on the receipt\n", Date = "2026-10-07" } ];
		model.Connectors.Offline = true;
		model.Connectors.Show( repo
			? [ Row<Connector>( """{"id":"g1","project_id":"p1","provider":"github","name":"GitHub","server_url":"https://api.githubcopilot.com/mcp/readonly","auth":"app","status":"connected","error":null,"tools":[],"settings":{"account":"acme"},"created_by":"me","owner_id":null,"sync_enabled":false,"sync_status":"idle","sync_error":null,"synced_at":null}""" ) ]
			: [] );
		var coding = model.Coding;
		coding.Offline = true;
		coding.Loaded = true;
		// The team plan is the default here; CodingStart overrides it with the free plan.
		coding.Plan = "team";
		// Repositories the connection can reach.
		coding.OfflineRepos = [ "acme/shop", "acme/admin", "acme/mobile" ];
		// The settings name connector g1 and a repository from OfflineRepos, and were last updated
		// 600 minutes (ten hours) ago.
		coding.Settings = enabled ? Row<CodeSettings>( $$"""{"project_id":"p1","enabled":true,"connector_id":"g1","repo":"acme/shop","base_branch":null,"box_size":"small","box_state":"running","updated_by":"tom","updated_at":"{{Iso( 600 )}}"}""" ) : null;
		// Three sessions: one working, one asking and one with a pull request open.
		if( sessions )
			coding.Show( [ JsonNode.Parse( $$"""{"id":"k1","project_id":"p1","file_id":"s2","story_key":"BO-2","title":"Tier table at checkout","requested_by":"me","branch":"selvario/BO-2-tier-table-at-checkout","repo":"acme/shop","status":"working","steps":[{"t":"Read the story and the checkout code","at":null},{"t":"Added tier prices to the cart model","at":null},{"t":"Running the tests","at":null}],"question":null,"summary":null,"pr_url":null,"pr_number":null,"cap_credits":1500,"spent_credits":312,"error":null,"created_at":"{{Iso( 18 )}}","finished_at":null}""" )!.AsObject(),
				JsonNode.Parse( $$"""{"id":"k2","project_id":"p1","file_id":"s3","story_key":"BO-3","title":"Tag wholesale buyers","requested_by":"tom","branch":"selvario/BO-3-tag-wholesale-buyers","repo":"acme/shop","status":"asking","steps":[{"t":"Found two customer tag fields","at":null}],"question":"Should the wholesale tag come from **Shopify's customer tags** or our own table?","summary":null,"pr_url":null,"pr_number":null,"cap_credits":1500,"spent_credits":140,"error":null,"created_at":"{{Iso( 40 )}}","finished_at":null}""" )!.AsObject(),
				JsonNode.Parse( $$"""{"id":"k3","project_id":"p1","file_id":"s5","story_key":"BO-5","title":"Saving on the receipt","requested_by":"me","branch":"selvario/BO-5-saving-on-the-receipt","repo":"acme/shop","status":"pr_open","steps":[{"t":"Opened the draft PR","at":null}],"question":null,"summary":"Shows the tier saving on each receipt line and in the total. Tests cover **bronze**, **silver** and **gold**.","pr_url":"https://github.com/acme/shop/pull/42","pr_number":42,"cap_credits":1500,"spent_credits":864,"error":null,"created_at":"{{Iso( 300 )}}","finished_at":"{{Iso( 250 )}}"}""" )!.AsObject() ] );
		return model;
	}

	/// <summary>
	/// Seeds sessions in every case; Show("coding") picks the coding tab before the view is
	/// returned.
	/// </summary>
	static UIElement Coding( bool enabled, bool repo = true )
	{
		var view = new ProjectView( CodingModel( enabled, repo ), false );
		view.Show( "coding" );
		return view;
	}

	static UIElement Sessions( bool enabled = true )
	{
		// When disabled, the model has neither settings nor sessions and only one card is drawn.
		var model = CodingModel( enabled, true, enabled );
		var view = new ProjectView( model, false );
		// Each card shows the story key and status label in mono type above that story's coding
		// panel; the Story! dereference expects every id passed in to be a story file.
		FrameworkElement Card( string id ) => Ui.Pad( Box( VStack( 12,
				Text( $"{model.Files[id].Story!.Key} · {Core.StoryStatus.Label( model.Files[id].Story!.Status )}", 12.5, T.Ink, Medium, false, 0, T.Mono ),
				ProjectViews.StoryCoding( view, id ) ), T.Panel, 12, T.Line ), 16, 14 );
		var body = enabled
			? Ui.Pad( VStack( 20, Card( "s2" ), Card( "s3" ), Card( "s5" ) ), 28, 28, 28, 64 )
			: Ui.Pad( VStack( 20, Card( "s2" ) ), 28, 28, 28, 64 );
		// Caps the column at 760 so the cards keep a readable width on wide windows.
		body.MaxWidth = 760;
		return Box( Scroll( body, false ), T.Bg );
	}

	static UIElement CodingStart()
	{
		var model = CodingModel( true );
		model.Coding.Plan = "free";
		var view = new ProjectView( model, false );
		view.Show( "coding" );

		// The start sheet opens once the view is in the tree.
		var opened = false;
		view.Loaded += ( _, _ ) =>
		{
			if( opened )
				return;

			opened = true;
			// Opens the start sheet for story s3 at 480 with its story data and title, on the free
			// plan set above.
			new StartSessionSheet( view, "s3", model.Files["s3"].Story, "Tag wholesale buyers" ).Open( 480 );
		};

		return view;
	}

	/// The chat composer with uploads in both states worth showing: one the
	/// model marked for a folder (pills on, Send waits) and one it already
	/// filed (pills off, chip path).
	static UIElement ChatUploads( bool recording = false )
	{
		var model = Fixture.Model();
		// Uploads are stored as JSON under Records["upload"] keyed by id, the same ids the chat
		// attachments and cards refer to. up1 waits on a choice between two targets with one
		// already picked; up2 is filed automatically with a node id set.
		model.Records["upload"] = new()
		{
			["up1"] = new ChatUpload
			{ Id = "up1", Name = "Interview with Sam.md", Size = 2400, Mime = "text/markdown",
				Status = "ask", Summary = "A customer interview: wholesale buyers want their tier price at checkout.",
				Suggestion = UploadTarget.In( "f-research" ), Options = [ UploadTarget.In( "f-research" ), UploadTarget.Make( "meetings" ) ],
				Picked = UploadTarget.In( "f-research" ) }.ToJson(),
			["up2"] = new ChatUpload
			{ Id = "up2", Name = "prices.xlsx", Size = 1_300_000, Mime = "application/vnd.ms-excel",
				Status = "filed", Summary = "A price list with three tiers.",
				Suggestion = UploadTarget.In( "f-research" ), Options = [ UploadTarget.In( "f-research" ) ],
				Picked = UploadTarget.In( "f-research" ), Auto = true, NodeId = "csv" }.ToJson(),
		};
		model.Chat =
		[
			Row<ChatMessage>( $$"""{"id":"m1","owner_id":"me","role":"user","text":"Here's what we heard from customers","attachments":[{"uploadId":"up1"},{"uploadId":"up2"}],"streaming":false,"at":"{{Iso( 10 )}}"}""" ),
			// Each upload gets its own card in an assistant reply.
			Row<ChatMessage>( $$"""{"id":"m2","owner_id":"me","role":"assistant","text":"","cards":[{"type":"upload","uploadId":"up1"}],"streaming":false,"at":"{{Iso( 9.9 )}}"}""" ),
			Row<ChatMessage>( $$"""{"id":"m3","owner_id":"me","role":"assistant","text":"","cards":[{"type":"upload","uploadId":"up2"}],"streaming":false,"at":"{{Iso( 9.8 )}}"}""" ),
		];

		var view = new ProjectView( model, false, "brief" );
		var done = false;
		view.Loaded += ( _, _ ) =>
		{
			if( done )
				return;

			done = true;
			// Waits 300 ms at low priority, then looks for the chat view and does nothing if none
			// is found.
			view.DispatcherQueue.TryEnqueue( DispatcherQueuePriority.Low, async () =>
			{
				await Task.Delay( 300 );
				var chat = Find<ChatView>( view );
				if( chat is null )
					return;

				if( recording )
					ChatFiles.PreviewRecording( chat
						, [..Enumerable.Range( 0, 48 ).Select( i => ( float ) ( 0.15 + 0.6 * Math.Abs( Math.Sin( i * 0.7 ) ) * ( i % 5 == 0 ? 0.4 : 1 ) ) )]
						, TimeSpan.FromSeconds( 7 ) );
				else
					ChatFiles.Attach( chat, ["C:\\Users\\demo\\Documents\\Kickoff notes.docx", "C:\\Users\\demo\\Pictures\\whiteboard.png"] );
			} );
		};
		return view;
	}

	/// <summary>
	/// Depth-first, pre-order search that tests each child before descending into it and returns
	/// the first match. The root itself is never tested, and null comes back when nothing matches.
	/// </summary>
	static T? Find<T>( DependencyObject root ) where T : class
	{
		for( var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount( root ); i++ )
		{
			var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild( root, i );
			if( child is T t )
				return t;

			if( Find<T>( child ) is { } deeper )
				return deeper;
		}
		return null;
	}

	static UIElement CodePoints( int from, int to )
	{
		var grid = new WrapPanel { Spacing = 8, LineSpacing = 8 };
		// The range is inclusive, and from greater than to gives an empty panel. ConvertFromUtf32
		// throws for surrogate values or anything above 0x10FFFF.
		for( var cp = from; cp <= to; cp++ )
			grid.Children.Add( Ui.W( Ui.Pad( Box( VStack( 4,
					Ui.CenterH( Icon( char.ConvertFromUtf32( cp ), 20, T.Ink ) ),
					Ui.CenterH( Text( $"{cp:X4}", 11, T.Muted, null, false, 0, T.Mono ) ) ), T.Panel, 6, T.Line ), 6 ), 64 ) );
		return Box( Scroll( Ui.Margin( grid, 16, 16, 16, 16 ), false ), T.Bg );
	}
}
