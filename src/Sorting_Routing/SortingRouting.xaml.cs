/*
 * A WPF window for choosing how a printer's document (deliverable) types map to its paper trays
 * and in what order they sort. The constructor first records each printer source as a tray, then
 * loads the trays and picks simple or advanced mode, then fills the sort list. In simple mode one
 * tray receives every type. In advanced mode a tree of trays with child types is edited in memory
 * through tvList, checked, then written. Saving stores the routing first and the sort order
 * second, each through its own SQLite connection to configFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SQLite;

namespace Titanium_Blizzard.Sorting_Routing
{
	/// <summary>
	/// Node of the routing tree: a tray node has TrayId set and no Parent, while a type node has
	/// DeliverableTypeId set and its tray as Parent.
	/// </summary>
	public class AdvSchemaItem
	{
		public Guid TrayId {
			get;
			set;
		}
		
		public Guid DeliverableTypeId {
			get;
			set;
		}
		public String Name {
			get;
			set;
		}
		public AdvSchemaItem Parent {
			get;
			set;
		}
		
		public List<AdvSchemaItem> Children {
			get;
			set;
		} = new List<AdvSchemaItem>();
		
		/// <summary>
		/// Nodes created by addToSchemaButton_Click or GetAdvancedRoutingTree as trays never get a
		/// Parent, so they are treated as trays here.
		/// </summary>
		public bool IsTray ()
		{
			return Parent == null;
		}
	}
	/// <summary>
	/// Interaction logic for SortingRouting.xaml
	/// </summary>
	public partial class SortingRouting: Window
	{
		/// <summary>
		/// SQLite file in the user's application data folder; every database method below opens and
		/// disposes its own connection to it.
		/// </summary>
		public string configFile = Path.Combine (Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData), "titanium_blizzard.db3");
		public Printer printer;
		public Printerator myPrinterator = new Printerator ();
		public List<DeliverableType> deliverableTypes = new List<DeliverableType> ();
		public List<Tray> trayList = new List<Tray> ();
		public ClientConfig myClientConfig = new ClientConfig ();
		/// <summary>
		/// Set by InitializeLists when more than one tray is enabled, and by the checkbox handlers;
		/// ToggleAdvancedRouting and saveButton_Click choose their mode from it.
		/// </summary>
		public bool advancedRoutingEnabled = false;
		/// <summary>
		/// Set only at load time; in simple mode it makes saving ask before replacing a multi-tray
		/// schema.
		/// </summary>
		public bool moreThanOneTraySaved = false;

		public Tray tray;
		
		/// <summary>
		/// Items source of advTreeView and the data that advanced save reads; each item's
		/// DataContext is an AdvSchemaItem. It stays null until advanced mode is first shown.
		/// </summary>
		public List<TreeViewItem> tvList;

		/// <summary>
		/// InitializeLists must run before ToggleAdvancedRouting, because it sets
		/// advancedRoutingEnabled and fills paperTrayComboBox, which GetAdvancedRoutingTree then
		/// trims.
		/// </summary>
		public SortingRouting (Printer aPrinter)
		{
			this.printer = aPrinter;
			InitializeComponent ();
			InitializeLists ();
			ToggleAdvancedRouting ();
			GetAvailableDocTypes ();
		}
		
		public void InitializeLists ()
		{
			// Each source reported by Printerator is passed to SaveTray with the printer id before
			// GetTrays reads the trays back.
			myPrinterator.InitializePrinterSources ();
			foreach (var input in myPrinterator.printerSources) {
				myClientConfig.SaveTray (input, printer.Id, false, false);
			}
			
			trayList = myClientConfig.GetTrays (printer, true);
			var enabledTrays = new List<Tray> ();
			foreach (var tray in trayList) {
				paperTrayComboBox.Items.Add (tray.Name);
				singleTrayComboBox.Items.Add (tray.Name);
				if (tray.Enabled) {
					enabledTrays.Add (tray);
				}
			}
			
			// One enabled tray is preselected for simple mode; several switch to advanced mode;
			// with none, nothing is selected and saving asks for a tray.
			if (enabledTrays.Count == 1) {
				singleTrayComboBox.SelectedItem = enabledTrays [0].Name;
			} else if (enabledTrays.Count > 1) {
				advancedRoutingEnabled = true;
				moreThanOneTraySaved = true;
			}
		}
		
		public void ToggleAdvancedRouting ()
		{
			if (advancedRoutingEnabled) {
				label2.Visibility = Visibility.Visible;
				advTreeView.Visibility = Visibility.Visible;
				removeSelectedButton.Visibility = Visibility.Visible;
				addToSchemaButton.Visibility = Visibility.Visible;
				paperTrayComboBox.Visibility = Visibility.Visible;
				singleTrayComboBox.Visibility = Visibility.Collapsed;
				advInfoTextBlock.Visibility = Visibility.Visible;
				// Column 1 holds the tree, so it is given a star width here and zero width in
				// simple mode.
				layoutGrid.ColumnDefinitions [1].Width = new GridLength (210, GridUnitType.Star);
				// The tree is rebuilt from the database each time advanced mode is turned on, so
				// it replaces the current contents of tvList.
				tvList = GetAdvancedRoutingTree ();
				advTreeView.ItemsSource = tvList;
				advSchemaCheckBox.IsChecked = true;
			} else {
				label2.Visibility = Visibility.Collapsed;
				advTreeView.Visibility = Visibility.Collapsed;
				removeSelectedButton.Visibility = Visibility.Collapsed;
				addToSchemaButton.Visibility = Visibility.Collapsed;
				paperTrayComboBox.Visibility = Visibility.Collapsed;
				singleTrayComboBox.Visibility = Visibility.Visible;
				advInfoTextBlock.Visibility = Visibility.Collapsed;
				layoutGrid.ColumnDefinitions [1].Width = new GridLength (0);
			}
		}
		
		public void GetAvailableDocTypes ()
		{
			// Sorted by SortOrder so the list opens in the saved order; each item's Uid keeps the
			// type Id that the save methods read back.
			var deliverableTypes = myClientConfig.GetDeliverableTypes ();
			deliverableTypes.Sort ((x,y) => x.SortOrder.CompareTo (y.SortOrder));
			for (var i = 0; i < deliverableTypes.Count (); i++) {
				var deliverableType = deliverableTypes [i];
				var listViewItem = new ListViewItem ();
				listViewItem.Content = deliverableType.Name;
				listViewItem.Uid = deliverableType.Id.ToString ();
				sortListView.Items.Add (listViewItem);
			}
		}

		/// <summary>
		/// Builds one node per tray and attaches each enabled tray-type link whose TrayId matches,
		/// with children sorted by name. Each tray placed in the tree is removed from
		/// paperTrayComboBox, so it cannot be added twice.
		/// </summary>
		public List<TreeViewItem> GetAdvancedRoutingTree ()
		{
			var trays = myClientConfig.GetTrays (printer, false);
			var trayDeliverableTypes = myClientConfig.GetEnabledTrayDeliverables ();
			var deliverableTypes = myClientConfig.GetDeliverableTypes ();
			var AdvSchemaItems = new List<AdvSchemaItem> ();
			var treeViewItems = new List<TreeViewItem> ();
            
			foreach (var tray in trays) {
				paperTrayComboBox.Items.Remove (tray.Name);
				var enabledTrayDeliverables = new List<TrayDeliverableType> ();
				var trayItem = new AdvSchemaItem ();
				trayItem.TrayId = tray.Id;
				trayItem.Name = tray.Name;
				foreach (TrayDeliverableType tdt in trayDeliverableTypes) {
					if (tdt.TrayId == tray.Id) {
						var deliverableTypeItem = new AdvSchemaItem ();
						deliverableTypeItem.DeliverableTypeId = tdt.DeliverableTypeId;
						var deliverableType = deliverableTypes.Find (x => x.Id == tdt.DeliverableTypeId);
						deliverableTypeItem.Name = deliverableType.Name;
						deliverableTypeItem.Parent = trayItem;
						trayItem.Children.Add (deliverableTypeItem);
						enabledTrayDeliverables.Add (tdt);
					}
				}
				trayItem.Children.Sort ((x, y) => x.Name.CompareTo (y.Name));
				AdvSchemaItems.Add (trayItem);
				// Matched links are dropped from the working list, so later trays scan fewer
				// links.
				foreach (TrayDeliverableType tdt in enabledTrayDeliverables) {
					trayDeliverableTypes.Remove (tdt); 
				}
			}
			
			// The second pass turns the model into TreeViewItems and keeps each AdvSchemaItem as
			// DataContext for saving and removal.
			foreach (var trayItem in AdvSchemaItems) {
				var tvi = new TreeViewItem ();
				tvi.Header = trayItem.Name;
				tvi.DataContext = trayItem;
				foreach (var deliverableTypeItem in trayItem.Children) {
					var childTvi = new TreeViewItem ();
					childTvi.Header = deliverableTypeItem.Name;
					childTvi.DataContext = deliverableTypeItem;
					tvi.Items.Add (childTvi);
				}
				treeViewItems.Add (tvi); 
			}
			
			return treeViewItems;
		}
		
		private void advSchemaCheckBox_Checked (object sender, RoutedEventArgs e)
		{
			advancedRoutingEnabled = true;
			ToggleAdvancedRouting ();
		}
		
		private void advSchemaCheckBox_Unchecked (object sender, RoutedEventArgs e)
		{
			advancedRoutingEnabled = false;
			ToggleAdvancedRouting ();
		}
		
		/// <summary>
		/// If the schema check fails, nothing is written. The routing is committed before
		/// UpdateDocumentSortOrder runs, so a sort failure leaves the new routing in place.
		/// </summary>
		private void saveButton_Click (object sender, RoutedEventArgs e)
		{
			if (advancedRoutingEnabled) {
				var verified = VerifyAndUpdateTVList ();
				if (!verified) {
					MessageBox.Show ("There was an error with your schema setup. Possibly a nested document or a missing default paper tray. You will need to fix this before saving.");
					return;
				}
				UpdateAdvancedRoutingSchema ();
			} else {
				var obj = singleTrayComboBox.SelectedItem;
				if (obj == null) {
					MessageBox.Show ("Please select an Enabled Paper Tray.");
					return;
				}
				var trayName = obj.ToString ();
				if (moreThanOneTraySaved) {
					var msg = "This will overwrite any previously saved routing schema to only use " + trayName + ". Are you sure you want to save?";
					var result = MessageBox.Show (msg, "Are you sure?", MessageBoxButton.YesNo);
					if (result == MessageBoxResult.No) {
						return;
					}
				}

				var tray = myClientConfig.GetTrayByName (trayName, printer);
				UpdateSingleTrayConfiguration (tray.Id.ToString ());
			}
			
			var sortUpdated = UpdateDocumentSortOrder ();
			if (sortUpdated) {
				MessageBox.Show ("Saved document sorting for: " + printer.Name);
				Close ();
			} else {
				MessageBox.Show ("Failed to save document routing for " + printer.Name);
			}
		}
		
		/// <summary>
		/// Turns on type routing, deletes all links for this printer's trays and disables every
		/// tray, then re-enables each tray in tvList and inserts one link per child. Example: trays
		/// A, B and C with a tree of A(Invoice) and B() leaves A and B enabled, C disabled, and one
		/// link from A to Invoice.
		/// </summary>
		private void UpdateAdvancedRoutingSchema ()
		{
			using (var db = new SQLiteConnection (configFile)) {
				db.Execute ("UPDATE Printer SET UseDocumentTypeRouting = 1 WHERE Id = ?;", printer.Id.ToString ());
				db.Execute ("DELETE FROM TrayDeliverableType WHERE TrayId IN (SELECT Id FROM Tray WHERE PrinterId = ?);", printer.Id.ToString ());
				db.Execute ("UPDATE Tray SET Enabled = 0 WHERE PrinterId = ?;", printer.Id.ToString ());
				foreach (TreeViewItem tvi in tvList) {
					var trayItem = tvi.DataContext as AdvSchemaItem;
					db.Execute ("UPDATE Tray SET Enabled = 1 WHERE Id = ?;", trayItem.TrayId.ToString ());
					foreach (AdvSchemaItem deliverableTypeItem in trayItem.Children) {
						db.Execute ("INSERT INTO TrayDeliverableType (Id, TrayId, DeliverableTypeId, Enabled, DateAdded) VALUES (?, ?, ?, ?, ?);", Guid.NewGuid (), trayItem.TrayId, deliverableTypeItem.DeliverableTypeId, 1, DateTime.Now);
					}
				}
			}
		}
		
		/// <summary>
		/// Rebuilds each tray's Children from the tree items and re-parents them. It returns false
		/// as soon as a type node holds items of its own. Otherwise it returns true only if at
		/// least one tray has no children. Example: A(Invoice), B() gives true; A(Invoice),
		/// B(Label) gives false.
		/// </summary>
		private bool VerifyAndUpdateTVList ()
		{
			bool oneTray = false;
			foreach (TreeViewItem ti in tvList) {
				var tray = ti.DataContext as AdvSchemaItem;
				tray.Children = new List<AdvSchemaItem> ();
				if (ti.Items.Count == 0) {
					oneTray = true;
				}

				foreach (TreeViewItem tvi in ti.Items) {
					if (tvi.Items.Count > 0) {
						return false;
					}

					var child = tvi.DataContext as AdvSchemaItem;
					child.Parent = tray;
					tray.Children.Add (child);
				}

			}
			return oneTray;
		}
		
		/// <summary>
		/// Clears this printer's sort rows, then for each list position i stores i as the type's
		/// SortOrder and as a new per-printer sort row. Example: the list [Label, Invoice] gives
		/// Label 0 and Invoice 1. If Get finds no row it returns false, and the rows written up to
		/// that point stay.
		/// </summary>
		private bool UpdateDocumentSortOrder ()
		{
			using (var db = new SQLiteConnection (configFile)) {
				db.Execute ("DELETE FROM PrinterDeliverableTypeSort WHERE PrinterId = ?;", printer.Id.ToString ());

				int i = 0;
				while (i < sortListView.Items.Count) {
					try {
						var item = sortListView.Items [i] as ListViewItem;
						var dt = db.Get<DeliverableType> (item.Uid);
						dt.SortOrder = i;
						db.Update (dt);
	
						var pdts = new PrinterDeliverableTypeSort () {
							Id = Guid.NewGuid (),
							SortOrder = i,
							PrinterId = printer.Id,
							DeliverableTypeId = dt.Id,
							DateAdded = DateTime.Now
						};
	
						db.Insert (pdts);
					} catch (InvalidOperationException) {
						// Sequence contains no elements
						return false;
					}
					i++;
				}
			}
			return true;
		}

		/// <summary>
		/// Links every listed type to the chosen tray, then disables all of the printer's trays
		/// before re-enabling that one, and turns type routing off.
		/// </summary>
		private void UpdateSingleTrayConfiguration (String trayId)
		{
			using (var db = new SQLiteConnection (configFile)) {
				db.Execute ("DELETE FROM TrayDeliverableType WHERE TrayId IN (SELECT Id FROM Tray WHERE PrinterId = ?);", printer.Id.ToString ());
						
				foreach (ListViewItem item in sortListView.Items) {
					db.Execute ("INSERT INTO TrayDeliverableType (Id, TrayId, DeliverableTypeId, Enabled, DateAdded) VALUES (?, ?, ?, ?, ?);", Guid.NewGuid (), trayId, item.Uid, 1, DateTime.Now);
				}
				db.Execute ("UPDATE Tray SET Enabled = 0 WHERE PrinterId = ?;", printer.Id.ToString ());
				db.Execute ("UPDATE Tray SET Enabled = 1 WHERE Id = ?;", trayId);
				db.Execute ("UPDATE Printer SET UseDocumentTypeRouting = 0 WHERE Id = ?;", printer.Id.ToString ());
			}
		}

		/// <summary>
		/// Moves the chosen tray from the combo box into the tree as an empty top-level node.
		/// Nothing is stored until Save.
		/// </summary>
		private void addToSchemaButton_Click (object sender, RoutedEventArgs e)
		{
			var obj = paperTrayComboBox.SelectedItem;
			if (obj == null) {
				return;
			}
			var trayName = obj.ToString ();
			var tray = myClientConfig.GetTrayByName (trayName, printer);
			if (tray != null) {
				var tvi = new TreeViewItem () {
					Header = trayName,
					DataContext = new AdvSchemaItem () { TrayId = tray.Id, Name = trayName }
				};
				tvList.Add (tvi);    
				paperTrayComboBox.Items.Remove (trayName);
				ApplyDataBinding ();
			}
		}

		private void removeSelectedButton_Click (object sender, RoutedEventArgs e)
		{
			if (advTreeView.SelectedItem != null) {
				var tviToDelete = advTreeView.SelectedItem as TreeViewItem;
				var dataContext = tviToDelete.DataContext as AdvSchemaItem;
				// Only an empty tray node is removed, and only while more than one top-level node
				// remains; a selected type node is left in place.
				if (dataContext.IsTray () && dataContext.Children.Count == 0 && advTreeView.Items.Count > 1) {
					tvList.Remove (tviToDelete);
					paperTrayComboBox.Items.Add (dataContext.Name);
				}
				ApplyDataBinding ();
			}
		}

		/// <summary>
		/// tvList raises no change events, so the source is reset to make the tree read the list
		/// again.
		/// </summary>
		private void ApplyDataBinding ()
		{
			//force redraw
			advTreeView.ItemsSource = null; 
			advTreeView.ItemsSource = tvList;
		}
	}
}
