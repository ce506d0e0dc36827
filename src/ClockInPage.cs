/*
 * Runs a Xamarin.Forms page that records a clock-in or clock-out for one employee. A search of
 * three or more characters, a barcode scan or, for a user the service reports as a worker, the
 * user's own name goes through SearchForEmplyees to the web service. Its reply arrives in
 * Service_GetWorkersFilteredCompleted and is listed or auto-picked via ChooseWorker, which sets
 * model.Worker. SubmitClick then either has the scanner take a picture or calls PhotoTaken
 * directly; PhotoTaken stores any JPEG in model.data and calls model.SubmitMovement, and
 * Model_Completed and InfoSubmitted reset the page afterwards. The scanner view, its grid and the
 * flags usedScan and isscanneropened are shared by these handlers, SetState decides which controls
 * show, and a background thread keeps a disabled time picker at the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TMSApp.Droid;
using TMSApp.Droid.TMSAppWebService;
using TMSApp.Helpers;
using TMSApp.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace TMSApp
{
	public class ClockInPage : BaseContentPage
	{
		/// <summary>
		/// Set as BindingContext; the Time and Comment bindings below write into it, and the
		/// handlers read and set its Worker, Time and data.
		/// </summary>
		MovementViewModel model;

		Button locationButton;
		Button ShowHideBarCodeScanner;
		TimePicker timePicker;
		Button clockInOut;
		Label clockInOutlbl;
		Entry comment;
		Entry search;
		StackLayout nameResults;
		/// <summary>
		/// Created and started by UpdateTimeAsync on its first call; it runs UpdateTime, whose loop
		/// has no exit condition.
		/// </summary>
		Thread updateTime;

		Button submitButton;
		/// <summary>
		/// True only when the latest search came from a scan result; the reply handler then picks
		/// the first match instead of listing matches. Search_TextChanged sets it back to false.
		/// </summary>
		bool usedScan;
		/// <summary>
		/// Raw scanned text, quoted in the not-found alert.
		/// </summary>
		string scannedCode;
		Grid scanGrid;
		StackLayout workerSelectedInfo;
		ZXingScannerView zxing;
		ZXing.Net.Mobile.Forms.ZXingDefaultOverlay overlay;

		ActivityIndicator activity;

		/// <summary>
		/// Filled by App.ServiceManager.IsWorker in CreatePage. When true the search box stays
		/// hidden, the front camera is requested, results show as labels, the first match is chosen
		/// automatically and the photo is rotated 180 degrees.
		/// </summary>
		bool isWorker = false;
		StackLayout stack;

		List<ZXing.BarcodeFormat> SupportedFormats;
		/// <summary>
		/// Configuration flags read once when the page object is built; every check compares them
		/// to "Y", so any other value, null included, counts as off.
		/// </summary>
		string ShowTakePhoto = App.ServiceManager.GetConfigValue("ShowTakePhoto");
		string ShowScanBarCode = App.ServiceManager.GetConfigValue("ShowScanBarCode");
		string globalGeofence = App.ServiceManager.GetConfigValue("globalGeofence");

		/// <summary>
		/// Set true once a search reply arrives or a worker is chosen;
		/// ShowHideBarCodeReader_Clicked uses it to decide whether a click rebuilds the scanner or
		/// removes it.
		/// </summary>
		bool isscanneropened = false;

		public ClockInPage(MovementViewModel model)
		{
			IconImageSource = "clockin.png";
			Title = "Clock In";
			BindingContext = model;
			this.model = model;

			model.Completed += Model_Completed;
			model.PropertyChanged += Model_PropertyChanged;

			// Worker search results come back through this event rather than from
			// GetWorkersFilteredAsync itself.
			App.ServiceManager.GetTMSAppWebService().GetWorkersFilteredCompleted += Service_GetWorkersFilteredCompleted;

			CreatePage();
		}
		/// <summary>
		/// Builds the whole layout into a new stack and makes it the page Content. It runs again
		/// from Model_Completed when barcode scanning is off, so every control field is then
		/// replaced by a fresh instance; the user's worker status is fetched here, before anything
		/// that depends on isWorker.
		/// </summary>
		void CreatePage()
		{
			stack = new StackLayout
			{
				Spacing = 5,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			Content = stack;


			// This button is hidden and its handler is empty; the label below carries the same
			// text, and InitPage and Model_PropertyChanged update both.
			clockInOut = UI.NewButton("Clocking In Employee");
			clockInOut.Clicked += ClockInOut_Clicked;
			clockInOut.IsVisible = false;
			stack.Children.Add(clockInOut);

			clockInOutlbl = new Label
			{
				Text = "Clocking In Employee"
			};
			stack.Children.Add(clockInOutlbl);

			search = new Entry
			{
				Placeholder = "NRIC or Name"
			};
			search.TextChanged += Search_TextChanged;
			stack.Children.Add(search);

			activity = new ActivityIndicator()
			{
				IsVisible = false,
				IsRunning = true,
				HeightRequest = 100
			};
			stack.Children.Add(activity);

			nameResults = new StackLayout() { };
			stack.Children.Add(nameResults);



			workerSelectedInfo = new StackLayout
			{
				Spacing = 0,
				Padding = 0d,
				IsVisible = false
			};
			// Controls in this block live in workerSelectedInfo, which SetState shows only in the
			// WorkerSelected state.
			stack.Children.Add(workerSelectedInfo);
			{
				locationButton = UI.NewButton(model.LocationName);
				locationButton.Clicked += LocationButton_Clicked;
				workerSelectedInfo.Children.Add(locationButton);

				timePicker = new TimePicker();
				timePicker.SetBinding(TimePicker.TimeProperty, "Time");
				timePicker.Format = "HH:mm";
				workerSelectedInfo.Children.Add(UI.LabelForEntry(timePicker, "Time"));

				comment = new Entry
				{
					Placeholder = "Remarks"
				};
				comment.SetBinding(Entry.TextProperty, "Comment");
				workerSelectedInfo.Children.Add(UI.LabelForEntry(comment, "Remarks"));

				// With geofencing on (the default when the preference is unset) the picker is
				// locked and UpdateTime keeps moving it to the current time. Clearing scanGrid
				// drops any grid from an earlier build, so later checks treat the scanner as
				// absent until GetZXing runs.
				if (Preferences.Get("EnableGeofence", true))
				{
					timePicker.IsEnabled = false;
					scanGrid = null;
				}

				// The toggle is created whenever scanning or photos are on but shown only for
				// scanning; SubmitClick disables it under the same either-flag test, so it has to
				// exist in photo-only mode too.
				if (ShowScanBarCode == "Y" || ShowTakePhoto == "Y") { 
					ShowHideBarCodeScanner = UI.NewButton("Click Here to Scan");
					if (ShowScanBarCode == "Y")
					{
						ShowHideBarCodeScanner.IsVisible = true;
					}
					else
					{
						ShowHideBarCodeScanner.IsVisible = false;

					}
					ShowHideBarCodeScanner.Clicked += ShowHideBarCodeReader_Clicked;
					stack.Children.Add(ShowHideBarCodeScanner);
				}

				// Must run before the submit label and the scanner setup below, which both read
				// isWorker; isAdmin is not used.
				App.ServiceManager.IsWorker(User.username, User.passwordHash, out isWorker, out bool isAdmin);

				// Only the label differs: "Take Photo" when photos are on, or when the global
				// geofence flag is on, local geofencing is enabled and the user isn't a worker;
				// this EnableGeofence read defaults to false, unlike the others. SubmitClick
				// chooses its path from the flags, not from this text.
				if (ShowTakePhoto == "Y"  && isWorker)
				{
					submitButton = UI.NewButton("Take Photo");
				}
				else if ((ShowTakePhoto == "Y" || (globalGeofence == "Y" && Preferences.Get("EnableGeofence", false) && !isWorker)))
				{
					submitButton = UI.NewButton("Take Photo");
				}
				else
				{
					submitButton = UI.NewButton("Submit Attendance");
				}
				// Stays hidden until SetState reaches WorkerSelected or Model_PropertyChanged
				// finds the model valid.
				submitButton.IsVisible = false;
				submitButton.Clicked += SubmitClick;
				stack.Children.Add(submitButton);
			}

			// Needs timePicker, comment and both clock-in/out controls built above.
			InitPage();

			// Starts the refresh thread only on the first call; after a rebuild the running thread
			// updates the new picker through the field.
			UpdateTimeAsync();

			// A worker gets a scanner that is built but hidden and stopped, plus a search for
			// their own username whose reply auto-selects the first match.
			if (isWorker)
			{
				if (ShowScanBarCode == "Y" || ShowTakePhoto == "Y")
				{
					stack.Children.Add(GetZXing());
					scanGrid.IsVisible = false;
					zxing.IsScanning = false;
					zxing.IsAnalyzing = false;
					overlay.IsVisible = false;
				}
				SearchForEmplyees(User.username);
			}

			if (isWorker)
			{
				search.IsVisible = false;
			}

			// In photo mode the scanner feed is started even while its grid is hidden; SubmitClick
			// later calls TakePicture on this view.
			if (ShowTakePhoto == "Y" && zxing != null)
			{
				zxing.IsScanning = true;
				zxing.IsAnalyzing = true;
			}
		}
		/// <summary>
		/// Three cases. No grid: build one, start it and show "Hide Scan". Grid present and
		/// isscanneropened true: discard it and add a fresh running one. Grid present and the flag
		/// false: remove it and restore the prompt. zxing is nulled before removal because GetZXing
		/// always makes a new view with new handlers.
		/// </summary>
		void ShowHideBarCodeReader_Clicked(object sender, EventArgs e)
		{
			if (scanGrid != null)
			{
				if (isscanneropened)
				{
					zxing = null;
					stack.Children.Remove(scanGrid);
					scanGrid = null;
					isscanneropened = false;

					stack.Children.Add(GetZXing());
					if (!zxing.IsScanning)
					{
						zxing.IsScanning = true;
					}

					if (!zxing.IsAnalyzing)
					{
						zxing.IsAnalyzing = true;
					}

					ShowHideBarCodeScanner.Text = "Hide Scan";
				}
				else
				{
					zxing = null;
					stack.Children.Remove(scanGrid);
					scanGrid = null;

					ShowHideBarCodeScanner.Text = "Click Here to Scan";
				}
			}
			else
			{
				stack.Children.Add(GetZXing());
				if (!zxing.IsScanning)
				{
					zxing.IsScanning = true;
				}

				if (!zxing.IsAnalyzing)
				{
					zxing.IsAnalyzing = true;
				}

				ShowHideBarCodeScanner.Text = "Hide Scan";
			}
		}
		/// <summary>
		/// Creates a new scanner view, overlay and grid on each call, overwriting zxing, overlay
		/// and scanGrid; the caller must add the returned grid to stack. In scanning mode a scan
		/// result starts a worker search; in photo-only mode there is no result handler and the
		/// view only supplies pictures.
		/// </summary>
		View GetZXing()
		{
			bool useFrontCamera = false;

			SupportedFormats = new List<BarcodeFormat> {
				BarcodeFormat.AZTEC | BarcodeFormat.CODABAR | BarcodeFormat.CODE_39 | BarcodeFormat.CODE_93 | BarcodeFormat.CODE_128 | BarcodeFormat.DATA_MATRIX | BarcodeFormat.EAN_8 | BarcodeFormat.EAN_13 | BarcodeFormat.ITF | BarcodeFormat.MAXICODE | BarcodeFormat.PDF_417 | BarcodeFormat.QR_CODE | BarcodeFormat.RSS_14 | BarcodeFormat.RSS_EXPANDED | BarcodeFormat.UPC_A | BarcodeFormat.UPC_E | BarcodeFormat.UPC_EAN_EXTENSION | BarcodeFormat.MSI | BarcodeFormat.PLESSEY | BarcodeFormat.IMB,
			};

			if (isWorker)
			{
				useFrontCamera = true;
			}

			if (ShowScanBarCode == "Y")
			{
				zxing = new ZXingScannerView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Options = {
						TryHarder = true,
						TryInverted = true,
						PureBarcode = true,
						AutoRotate = false,
						PossibleFormats = SupportedFormats,
						CameraResolutionSelector = HandleCameraResolutionSelectorDelegate,
						UseFrontCameraIfAvailable = useFrontCamera
					}
				};

				// Fields and the search are touched only on the main thread; usedScan makes the
				// reply handler auto-select the first match.
				zxing.OnScanResult += (result) =>
					Device.BeginInvokeOnMainThread(() =>
					{
						usedScan = true;
						scannedCode = result.Text;
						SearchForEmplyees(result.Text);
					});
			}
			else
			{
				zxing = new ZXingScannerView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Options = {
						TryHarder = true,
						TryInverted = true,
						PureBarcode = false,
						AutoRotate = false,
						CameraResolutionSelector = HandleCameraResolutionSelectorDelegate,
						UseFrontCameraIfAvailable = useFrontCamera
					}
				};
			}

			// Frames from zxing.TakePicture arrive in PhotoTaken through this event.
			zxing.ReturnPictureTaken += PhotoTaken;
			if (ShowScanBarCode == "Y")
			{
				overlay = new ZXingDefaultOverlay
				{
					TopText = "Hold your phone up to the barcode",
					BottomText = "Scanning will happen automatically",
					ShowFlashButton = zxing.HasTorch,
				};
				// Flips the torch; the button is shown only when the view reports having one.
				overlay.FlashButtonClicked += (sender, e) =>
				{
					zxing.IsTorchOn = !zxing.IsTorchOn;
				};
			}
			else
			{
				overlay = new ZXingDefaultOverlay
				{
				};
			}

			scanGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			scanGrid.Children.Add(zxing);
			scanGrid.Children.Add(overlay);
			return scanGrid;
		}

		/// <summary>
		/// Chooses the widest camera resolution. A null or empty list falls back to 800x600, and if
		/// the widest width is 0 the last entry is used. Example: widths 640, 1280 and 1920 return
		/// the first 1920-wide entry.
		/// </summary>
		ZXing.Mobile.CameraResolution HandleCameraResolutionSelectorDelegate(List<ZXing.Mobile.CameraResolution> availableResolutions)
		{
			if (availableResolutions == null || availableResolutions.Count < 1)
				return new ZXing.Mobile.CameraResolution { Width = 800, Height = 600 };

			var res = availableResolutions.Select(rec => rec).Max(x => x.Width);
			return res != 0 ? availableResolutions.Where(rec => rec.Width == res).FirstOrDefault() : availableResolutions[availableResolutions.Count - 1];
		}

		/// <summary>
		/// Each time the page shows, a visible but stopped scanner is restarted and both the picker
		/// and model.Time are reset to now.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (zxing != null && zxing.IsVisible)
			{
				if (!zxing.IsScanning)
				{
					zxing.IsScanning = true;
					zxing.IsAnalyzing = true;
				}
			}
			{
				timePicker.Time = DateTime.Now.TimeOfDay;
				model.Time = DateTime.Now.TimeOfDay;
			}
		}

		/// <summary>
		/// Stops scanning and analysis while the page is hidden; OnAppearing starts them again.
		/// </summary>
		protected override void OnDisappearing()
		{
			if (zxing != null && zxing.IsVisible)
			{
				if (zxing.IsScanning)
				{
					zxing.IsScanning = false;
					zxing.IsAnalyzing = false;
				}
			}
			base.OnDisappearing();
		}

		void ClockInOut_Clicked(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Under three characters nothing happens, except that clearing the box shows the scan
		/// button again. At three or more a manual search begins: the scanner grid is rebuilt
		/// hidden but running, usedScan is cleared so replies are listed, and the text is searched.
		/// Typing "abcd" therefore rebuilds and searches twice, at "abc" and "abcd".
		/// </summary>
		void Search_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (search.Text.Length >= 3)
			{
				if (ShowScanBarCode == "Y" || ShowTakePhoto == "Y")
				{
					ShowHideBarCodeScanner.Text = "Click Here to Scan";
					isscanneropened = false;

					if (scanGrid != null)
					{
						zxing = null;
						stack.Children.Remove(scanGrid);
						scanGrid = null;
					}

					stack.Children.Add(GetZXing());
					scanGrid.IsVisible = false;

					if (!zxing.IsScanning)
					{
						zxing.IsScanning = true;
					}

					if (!zxing.IsAnalyzing)
					{
						zxing.IsAnalyzing = true;
					}
				}
				usedScan = false;
				SearchForEmplyees(search.Text);
			}
			else if (search.Text.Length == 0 && ShowScanBarCode == "Y")
			{
				ShowHideBarCodeScanner.IsVisible = true;
				ShowHideBarCodeScanner.Text = "Click Here to Scan";
			}
		}

		/// <summary>
		/// Shows the loading state and asks the service for matches; the reply arrives in
		/// Service_GetWorkersFilteredCompleted. The location id is 0 when no location is set and
		/// always 0 for a worker.
		/// </summary>
		void SearchForEmplyees(string text)
		{
			SetState(ClockInState.Loading);
			int locationId = 0;
			if (model.Location != null)
			{
				locationId = model.Location.id;
			}
			if (isWorker)
			{
				locationId = 0;
			}
			App.ServiceManager.GetWorkersFilteredAsync(User.username, User.passwordHash, text, 3, true, locationId);
		}

		/// <summary>
		/// Hides the worker info, result list and submit button first, then each state shows what
		/// it needs; Submitting changes nothing beyond that reset. With geofencing off the search
		/// box is shown before the state rules, which may hide it again. SelectWorker also clears
		/// the result list, so callers must call it before adding results.
		/// </summary>
		void SetState(ClockInState state)
		{
			if (!Preferences.Get("EnableGeofence", true))
			{
				search.IsVisible = true;
			}
			workerSelectedInfo.IsVisible = false;
			nameResults.IsVisible = false;
			submitButton.IsVisible = false;
			switch (state)
			{
				case ClockInState.SelectWorker:
					if (isWorker)
					{
						search.IsVisible = false;
					}
					else
					{
						search.IsVisible = true;
					}
					nameResults.IsVisible = true;
					nameResults.Children.Clear();
					if (zxing != null)
					{
						zxing.IsVisible = true;
						zxing.IsAnalyzing = true;
						overlay.IsVisible = true;
					}
					activity.IsVisible = false;
					break;
				case ClockInState.Loading:
					if (zxing != null)
					{
						zxing.IsVisible = false;
						zxing.IsAnalyzing = false;
						overlay.IsVisible = false;
					}
					activity.IsVisible = true;
					break;
				case ClockInState.WorkerSelected:
					search.IsVisible = false;
					nameResults.IsVisible = true;
					if (zxing != null)
					{
						zxing.IsVisible = true;
						zxing.IsAnalyzing = false;
						overlay.IsVisible = false;
					}
					workerSelectedInfo.IsVisible = true;
					submitButton.IsVisible = true;
					break;
				case ClockInState.Submitting:
					break;
			}
		}

		async void Service_GetWorkersFilteredCompleted(object sender, GetWorkersFilteredCompletedEventArgs e)
		{
			// Runs first because it clears nameResults before the new results are added.
			SetState(ClockInState.SelectWorker);
			if (e.Error != null)
			{
				await DisplayAlert("Error", e.Error.Message, "OK");
				return;
			}
			var workers = e.Result;
			// Makes the next press of the scan button rebuild the scanner instead of removing it.
			isscanneropened = true;

			// A scan selects the first match without asking. The failure message quotes the scanned
			// text.
			if (usedScan && ShowScanBarCode == "Y")
			{
				if (workers == null || workers.Length == 0)
				{
					await DisplayAlert("Failed", string.Format("Failed to find employee with name/ID of {0}.", scannedCode), "OK");
					if (ShowScanBarCode == "Y" && ShowHideBarCodeScanner != null)
					{
						ShowHideBarCodeScanner.IsVisible = true;
					}
				}
				else
				{
					ChooseWorker(workers[0]);
					if (ShowScanBarCode == "Y" && ShowHideBarCodeScanner != null)
					{
						ShowHideBarCodeScanner.IsVisible = false;
					}
				}
			}
			else
			{
				// Example: three matches give an admin three buttons, each calling ChooseWorker;
				// for a worker they become labels, then ChooseWorker clears them and shows only
				// the first.
				if (workers != null && workers.Length > 0)
				{
					if (!Preferences.Get("EnableGeofence", true) && ShowHideBarCodeScanner != null)
					{
						ShowHideBarCodeScanner.IsVisible = false;
					}
					foreach (var worker in workers)
					{
						var button = UI.NewButton(string.Format("{0}", worker.name));
						var item = worker;
						if (!isWorker)
						{
							button.Clicked += (ls, le) => ChooseWorker(item);
							nameResults.Children.Add(button);
						}
						else
						{
							var lbl = new Label { Text = worker.name };
							nameResults.Children.Add(lbl);
						}
					}

					if (isWorker)
					{
						ChooseWorker(workers[0]);
					}
				}

				// No match for a non-worker shows a message; with scanning off the photo-only
				// scanner is removed too, and SubmitClick builds a new one when it finds zxing
				// null.
				if ((workers == null || workers.Length == 0) && !isWorker)
				{
					var lbl = new Label { Text = "No employees found." };
					nameResults.Children.Add(lbl);

					if (ShowScanBarCode == "Y" && ShowHideBarCodeScanner != null)
					{
						ShowHideBarCodeScanner.IsVisible = true;
					}
					else
					{
						if (ShowHideBarCodeScanner != null)
						{
							ShowHideBarCodeScanner.IsVisible = false;
						}

						try
						{
							zxing = null;
							stack.Children.Remove(scanGrid);
							scanGrid = null;
						}
						catch (Exception)
						{

						}
					}

				}
			}

		}

		/// <summary>
		/// Acts as a toggle. Choosing the worker already in model.Worker, compared with
		/// UserData.Equals, clears the selection and returns to the search state; any other worker
		/// becomes model.Worker and is shown as a single entry whose button, for non-workers, calls
		/// this method again with the same worker to deselect. Model_Completed clears model.Worker
		/// first so its call selects rather than deselects.
		/// </summary>
		void ChooseWorker(UserData worker)
		{
			nameResults.Children.Clear();
			if (scanGrid != null)
				scanGrid.IsVisible = true;

			isscanneropened = true;
			if (worker.Equals(model.Worker))
			{
				search.Text = "";
				SetState(ClockInState.SelectWorker);
				model.Worker = null;

				if (ShowScanBarCode == "Y" && ShowHideBarCodeScanner != null)
				{
					ShowHideBarCodeScanner.IsVisible = true;
					ShowHideBarCodeScanner.IsEnabled = true;
					ShowHideBarCodeScanner.Text = "Click Here to Scan";
				}

				if (scanGrid != null)
				{
					scanGrid.IsVisible = false;
				}
				submitButton.Focus();
			}
			else
			{
				SetState(ClockInState.WorkerSelected);
				model.Worker = worker;

				var button = UI.NewButton(string.Format("{0}", worker.name));
				if (!isWorker)
				{
					button.Clicked += (ls, le) => ChooseWorker(worker);
					nameResults.Children.Add(button);
				}
				else
				{
					var lbl = new Label { Text = worker.name };
					nameResults.Children.Add(lbl);
				}
				// scanGrid is only built under the same flags that create the toggle button, so
				// the button exists here.
				if (scanGrid != null)
				{
					ShowHideBarCodeScanner.IsVisible = false;
					scanGrid.IsVisible = true;
				}
				submitButton.Focus();
			}
		}

		/// <summary>
		/// Clears the selected worker and remarks, resets both clock-in labels, and sets picker and
		/// model time to now with timeModified false.
		/// </summary>
		void InitPage()
		{
			model.Worker = null;
			clockInOut.Text = "Clocking In Employee";
			{
				timePicker.Time = DateTime.Now.TimeOfDay;
				model.timeModified = false;
				model.Time = DateTime.Now.TimeOfDay;
			}
			comment.Text = null;
			clockInOutlbl.Text = "Clocking In Employee";
		}

		/// <summary>
		/// Starts the refresh thread only when none exists; later calls, such as the one in
		/// PhotoTaken, do nothing.
		/// </summary>
		void UpdateTimeAsync()
		{
			if (updateTime == null)
			{
				updateTime = new Thread(() => UpdateTime());
				updateTime.Start();
			}
		}

		/// <summary>
		/// Every 5000 ms, if the picker is disabled, queues a main-thread update setting it to the
		/// current time.
		/// </summary>
		void UpdateTime()
		{
			while (true)
			{

				if (!timePicker.IsEnabled)
				{
					Device.BeginInvokeOnMainThread(() =>
					{

						timePicker.Time = DateTime.Now.TimeOfDay;

					});
				}

				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Runs on any model property change: refreshes the location button, resets the picker to
		/// now, updates the clock-in/out text and shows submit only while model.IsValid holds. For
		/// a clock out with a chosen worker the text shows time since their last movement: 08:15
		/// today and model.Time 17:40 give "9 hours 25 minutes".
		/// </summary>
		void Model_PropertyChanged(object sender, EventArgs e)
		{
			locationButton.Text = model.LocationName;

			timePicker.Time = DateTime.Now.TimeOfDay;

			if (model.movementType == MovementTypeEnum.ClockOut)
			{
				var date = DateTime.Now;
				// Midnight today plus model.Time, so the chosen time on today's date.
				date = new DateTime(date.Year, date.Month, date.Day);
				DateTime time = date.Add(model.Time);

				if (model.Worker != null)
				{
					clockInOut.Text = string.Format("Clocking Out Employee ({0} hours {1} minutes)", (time - model.Worker.lastMovementTime).Hours, (time - model.Worker.lastMovementTime).Minutes);
					clockInOutlbl.Text = string.Format("Clocking Out Employee ({0} hours {1} minutes)", (time - model.Worker.lastMovementTime).Hours, (time - model.Worker.lastMovementTime).Minutes);
				}
				else
				{
					clockInOut.Text = "Clocking Out Employee";
					clockInOutlbl.Text = "Clocking Out Employee";
				}
			}
			else
			{
				clockInOut.Text = "Clocking In Employee";
				clockInOutlbl.Text = "Clocking In Employee";
			}

			if (model.IsValid)
			{
				submitButton.IsVisible = true;
			}
			else
			{
				submitButton.IsVisible = false;
			}
		}

		/// <summary>
		/// Builds the photo, then submits. In photo mode the NV21 frame is compressed to JPEG, its
		/// size read, decoded again downsampled, rotated 180 degrees for workers and re-encoded as
		/// JPEG into model.data. SubmitClick passes null data when neither scanning nor photos are
		/// on, and the image block is skipped then.
		/// </summary>
		async void PhotoTaken(byte[] data, int rawWidth, int rawHeight)
		{
			if (ShowTakePhoto == "Y")
			{
				var yuv = new Android.Graphics.YuvImage(data, Android.Graphics.ImageFormatType.Nv21, rawWidth, rawHeight, null);

				using (var stream = new System.IO.MemoryStream())
				{
					yuv.CompressToJpeg(new Android.Graphics.Rect(0, 0, rawWidth, rawHeight), 90, stream);

					data = stream.ToArray();
				}

				int REQUIRED_WIDTH = 200, REQUIRED_HEIGHT = 200;
				Android.Graphics.BitmapFactory.Options o2 = new Android.Graphics.BitmapFactory.Options();
				// This first pass only reads the dimensions into o2; no pixels are decoded.
				o2.InJustDecodeBounds = true;
				Android.Graphics.Bitmap selectedImage = Android.Graphics.BitmapFactory.DecodeByteArray(data, 0, data.Length, o2);
				// The larger of the two ceiling ratios becomes InSampleSize. Example: a 640x480
				// frame gives ceil(480/200)=3 and ceil(640/200)=4, so the bitmap decodes at
				// 160x120.
				int width = (int)Math.Ceiling((float)o2.OutHeight / (float)REQUIRED_WIDTH);
				int height = (int)Math.Ceiling((float)o2.OutWidth / (float)REQUIRED_HEIGHT);
				if (width > 1 || height > 1)
				{
					if (width > height)
					{
						o2.InSampleSize = (int)width;
					}
					else
					{
						o2.InSampleSize = (int)height;
					}
				}

				o2.InJustDecodeBounds = false;
				selectedImage = Android.Graphics.BitmapFactory.DecodeByteArray(data, 0, data.Length, o2); 


				using (var stream = new System.IO.MemoryStream())
				{
					if (isWorker)
					{
						Android.Graphics.Matrix sideInversion = new Android.Graphics.Matrix();
						sideInversion.SetRotate(180);

						selectedImage = Android.Graphics.Bitmap.CreateBitmap(selectedImage, 0, 0, selectedImage.Width, selectedImage.Height, sideInversion, false);
					}

					selectedImage.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 90, stream);

					model.data = stream.ToArray();
				}
			}



			UpdateTimeAsync();
			model.Time = DateTime.Now.TimeOfDay;
			// The second assignment wins, so the submitted time is the picker's; with the picker
			// locked it trails the clock by at most five seconds.
			model.Time = timePicker.Time;
			var date = DateTime.Today;
			DateTime time = date.Add(model.Time);
			// Only an editable picker is checked: a time later than now, such as 18:00 picked at
			// 17:30, is refused and submit re-enabled.
			if (timePicker.IsEnabled)
			{
				DateTime clockInTimePicked = DateTime.Today.Add(model.Time);
				if (clockInTimePicked > (DateTime.Today.Add(DateTime.Now.TimeOfDay)))
				{
					await DisplayAlert("Error", "Clock In Time is not greater than current time", "OK");
					activity.IsVisible = false;
					submitButton.IsEnabled = true;
					return;
				}
			}
			{
				string error;
				// A non-empty error re-enables submit; an empty one switches to Loading, and
				// Model_Completed later clears the indicator and resets the page.
				model.SubmitMovement(out error, time);
				if (error != "")
				{
					await DisplayAlert("Error", error, "OK");
					activity.IsVisible = false;
					submitButton.IsEnabled = true;
				}
				else
				{
					Device.BeginInvokeOnMainThread(() => SetState(ClockInState.Loading));
				}
			}
		}

		/// <summary>
		/// This can be raised off the UI thread, so it then runs again on the UI thread.
		/// </summary>
		void Model_Completed(bool success, string error)
		{
			if (Device.IsInvokeRequired)
			{
				Device.BeginInvokeOnMainThread(() => Model_Completed(success, error));
				return;
			}
			// On success the alert shows model.DateAndTime in 12-hour form. The queued block
			// resets the page through InfoSubmitted and, for a worker, reselects them with the new
			// last movement; model.Worker is cleared first so ChooseWorker selects rather than
			// deselects.
			if (success)
			{
				activity.IsVisible = false;
				Application.Current.MainPage.DisplayAlert("Attendance Submitted", "Your clock in / clock out attendance has been submitted as at " + model.DateAndTime.ToString("hh:mm tt"), "OK");
			}
			Device.BeginInvokeOnMainThread(() =>
			{
				InfoSubmitted(success, error);
				if (isWorker && model.Worker != null)
				{
					var worker = model.Worker;
					model.Worker = null;
					worker.lastMovementType = model.movementType;
					worker.lastMovementTime = model.DateAndTime;
					ChooseWorker(worker);
				}
				timePicker.Time = DateTime.Now.TimeOfDay;
				model.Time = DateTime.Now.TimeOfDay;
			});

			// With scanning off the whole page is rebuilt, replacing every control field; the
			// queued block above reads the fields when it runs.
			if (ShowScanBarCode != "Y")
			{
				CreatePage();
			}

			if (zxing != null && zxing.IsVisible)
			{
				if (!zxing.IsScanning)
				{
					zxing.IsScanning = true;
					zxing.IsAnalyzing = true;
				}
			}
		}

		/// <summary>
		/// Clears the search box and re-enables submit. On success the page returns to worker
		/// selection when scanning or photos are on, hides the scanner grid, then opens LoginPage
		/// if the Logout preference is set or switches tabs; on failure the error is shown.
		/// </summary>
		async void InfoSubmitted(bool success, string error)
		{
			search.Text = "";
			if (isWorker)
			{
				search.IsVisible = false;
			}
			else
			{
				search.IsVisible = true;
			}
			submitButton.IsEnabled = true;


			if (success)
			{
				if (ShowScanBarCode == "Y" || ShowTakePhoto == "Y")
				{
					InitPage();
					SetState(ClockInState.SelectWorker);
					if (ShowScanBarCode == "Y")
					{
						ShowHideBarCodeScanner.Text = "Click Here to Scan";
						ShowHideBarCodeScanner.IsEnabled = true;
						ShowHideBarCodeScanner.IsVisible = true;
					}
				}
				else
				{
					if(activity != null)
						activity.IsVisible = false;
				}

				if (scanGrid != null)
				{
					scanGrid.IsVisible = false;
				}


				if (Preferences.Get("Logout", false))
				{
					Application.Current.MainPage = new LoginPage();
				}
				else
				{
					// Go to main page
					var parent = Parent.Parent as TabbedPage;
					// Expects the page's grandparent to be a TabbedPage, whose second child is
					// selected; otherwise the cast gives null and this line throws.
					parent.CurrentPage = parent.Children[1];
				}
			}
			else
			{
				await DisplayAlert("Error", error, "OK");
			}

		}

		/// <summary>
		/// Needs a connection and a non-null model.UserLocation. Submit stays disabled until
		/// PhotoTaken's error paths or InfoSubmitted re-enable it. With scanning or photos on the
		/// picture comes from the scanner through ReturnPictureTaken; otherwise PhotoTaken runs at
		/// once with no image.
		/// </summary>
		async void SubmitClick(object sender, EventArgs e)
		{
			await App.CheckConnection();
			if (App.IsNetworkAccessing)
			{
				if (model.UserLocation == null)
				{
					await Application.Current.MainPage.DisplayAlert("Warning", "You are outside the range of selected region " + model.LocationName, "OK");
					return;
				}
				submitButton.IsEnabled = false;
				activity.IsVisible = true;
				if (ShowScanBarCode == "Y" || ShowTakePhoto == "Y")
				{
					ShowHideBarCodeScanner.IsEnabled = false;
					// A scanner hidden with "Hide Scan" is added again, hidden, to take the picture.
					if (zxing == null)
					{
						stack.Children.Add(GetZXing());
						scanGrid.IsVisible = false;
						zxing.IsScanning = true;
					}
					zxing.TakePicture();
				}
				else
				{
					PhotoTaken(null, 0, 0);
				}
			}
			else
			{
				await Application.Current.MainPage.DisplayAlert("Error", "No internet connection", "OK");
				activity.IsVisible = false;
				submitButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Casts the app's MainPage to MainPage, so it must be that type when the location button
		/// is pressed.
		/// </summary>
		void LocationButton_Clicked(object sender, EventArgs e)
		{
			((MainPage)Application.Current.MainPage).SetLocationPage();
		}
	}
}
