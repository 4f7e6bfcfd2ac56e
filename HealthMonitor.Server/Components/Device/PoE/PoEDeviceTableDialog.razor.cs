/*
 * Shows a MudBlazor dialog that lists the devices on one PoE switch in a searchable, paged data
 * grid, and lets the user reboot a device remotely. The render tree is built by hand in
 * BuildRenderTree. While FirstRender is true, the grid shows a loading state and skeleton columns.
 * After the first render, OnAfterRenderAsync loads rows from PoEService when action asks for API
 * data, falls back to the newest stored history from PoERepository, and then renders again. The
 * Reboot column appears only in that mode and goes through DoDeviceAction, which asks for
 * confirmation before it sends the command.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.Data.Dto;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Device.PoE.Dto;
using CsvHelper.Configuration.Attributes;
using HealthMonitor.Shared;
using HealthMonitor.Shared.Utils;
using HealthMonitor.LocalStorage.Models;

namespace HealthMonitor.Server.Components.Device.PoE
{
    /// <summary>
    /// Dialog component. It receives the switch, the row source mode and optionally the rows as
    /// parameters. It gets its dialog instance as a cascading parameter so it can close itself.
    /// </summary>
    public class PoEDeviceTableDialog() : ComponentBase, IAsyncDisposable
    {


		/// <summary>
		/// Starts true so the first render shows loading. It is cleared once in OnAfterRenderAsync,
		/// and BuildRenderTree reads it for the grid's Loading flag and the skeleton column.
		/// </summary>
		public bool FirstRender { get; set; } = true;
		public bool actionBusy = false;

		[Inject]
		private IDialogService DialogService { get; set; }
		/// <summary>
		/// Cancel calls this instance, so closing only works when the component is shown inside a
		/// dialog host that cascades it.
		/// </summary>
		[CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

		public string _SearchToolTips { get; set; } = "Search by Model, IP, or MAC";

		[Parameter] public PoESwitch poESwitch { get; set; }
        [Inject] private ILogger<PoESwitchHistoryDialog> _logger { get; set; }
        [Inject] private IPoEService PoEService { get; set; }
        [Inject] private IPoERepository PoERepository { get; set; }

        /// <summary>
        /// Rows for the grid. The caller may pass them in, or they are replaced after the first
        /// render when action is TakePoETableDeviceFromApi.
        /// </summary>
        [Parameter] public List<PoETableDevice> tableDevices { get; set; }
        /// <summary>
        /// Chooses where the rows come from and whether the Reboot column is rendered.
        /// </summary>
        [Parameter] public PoEDeviceTableAction action { get; set; }


        private void Cancel() => MudDialog.Cancel();


        [Inject] private ISnackbar Snackbar { get; set; }

        /// <summary>
        /// Bound two-way to the toolbar text field. Because Immediate is set, it updates on every
        /// keystroke.
        /// </summary>
        public string _searchString { get; set; }
        // quick filter
		public Func<PoETableDevice, bool> _quickFilter => x =>
		{
			if (string.IsNullOrWhiteSpace(_searchString)) return true;

			if (x.ip_addr.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
				return true;

			if (x.model_name.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
				return true;

			if (x.mac.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		};


		protected override void OnInitialized()
		{
			base.OnInitialized();

		}

		/// <summary>
		/// Data is loaded here, not in OnInitialized, so the dialog renders its loading state
		/// first. Only the first call does any work.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			try
			{
				if (firstRender)
				{

                    // Cleared before loading so the render at the end drops the loading state and
                    // skeleton, even when the rows end up null.
                    FirstRender = false;


					if (action == PoEDeviceTableAction.TakePoETableDeviceFromApi)
					{
						tableDevices = await PoEService.GetPoETableDeviceBySwitch(poESwitch); // 您的Service來取得[UC]PoE資料

						// When the service returns null, the newest single history entry saved for
						// this switch is used instead. If there is none, tableDevices stays null.
						if (tableDevices == null)
						{
							var result = await PoERepository.TakePoEHistories(poESwitch, 1);
							var item = result?.FirstOrDefault();
							if (item != null) tableDevices = item.TableDevices;
						}
					}
					// Changes made inside OnAfterRenderAsync are not rendered automatically, so
					// this explicit render is what shows the loaded rows.
					await InvokeAsync(StateHasChanged);

                }
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "VSSDeviceHistoryDialog OnAfterRenderAsync Exception :" + ex.Message);
			}
		}


		[Inject]
		private NavigationManager _navigationManager { get; set; }


		//重啟設備
		public async Task DoDeviceAction(PoETableDevice poETableDevice)
		{

			try
			{
				// Shows a confirmation box with only a Yes and a Cancel button. A null result
				// means the user cancelled.
				var result = await DialogService.ShowMessageBox(
				"Warning",
				$"Are you want to reboot {poETableDevice.mac} device remotely ?", 
				yesText: "Yes, Restart", cancelText: "CANCEL"
			);
                // Maps the dialog result onto the state string; any non-null result counts as
                // confirmation.
                state = result == null ? "CANCEL" : "Yes, Restart";
				if (state == "Yes, Restart")
				{

					await InvokeAsync(StateHasChanged);
					// The switch is asked to reboot the device identified by its MAC, while the
					// snackbar messages below name the device by IP and model.
					bool response = await PoEService.SendTopologyCmd(poESwitch, poETableDevice.mac,TopologyChangeCMD.Reboot);

					// The success message is added only when SendTopologyCmd returns true;
					// otherwise an error message is shown.
					if (response)
						Snackbar.Add($"Reboot {poETableDevice.ip_addr} | {poETableDevice.model_name} success", Severity.Success);
					else
						Snackbar.Add($"Reboot {poETableDevice.ip_addr} | {poETableDevice.model_name} failed", Severity.Error);
				}

			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "VSSDeviceTable DoDeviceAction Exception :" + ex.Message);
			}
		}



		/// <summary>
		/// Last outcome of the reboot confirmation. DoDeviceAction sets it and compares it right
		/// after assigning it.
		/// </summary>
		private string state = "Message box hasn't been opened yet";

		public async ValueTask DisposeAsync()
		{
			await Task.CompletedTask;
		}

		/// <summary>
		/// Each builder call gets a sequence number fixed to its call site so Blazor's diffing can
		/// match frames between renders. These numbers should stay constant and distinct per site
		/// when code here is edited.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<MudBlazor.MudDialog>(0);
			builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
			{
				title.OpenComponent<MudStack>(2);
				title.AddAttribute(3, "Row", true);
				title.AddAttribute(4, "Spacing", 0);
				title.AddAttribute(5, "ChildContent", (RenderFragment)(row =>
				{
					row.OpenComponent<MudIconButton>(6);
					row.AddAttribute(7, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
					row.AddAttribute(8, "Color", Color.Inherit);
					row.AddAttribute(9, "Class", "pa-0");
					row.AddAttribute(10, "Edge", Edge.Start);
					// The back arrow in the title closes the dialog through Cancel.
					row.AddAttribute(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
					row.CloseComponent();

					row.OpenComponent<MudStack>(13);
					row.AddAttribute(14, "Spacing", 0);
					row.AddAttribute(15, "Class", "px-2");
					row.AddAttribute(16, "ChildContent", (RenderFragment)(stack =>
					{
						stack.OpenComponent<MudText>(17);
						stack.AddAttribute(18, "Typo", Typo.subtitle1);
						stack.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
						{
							text.OpenElement(20, "b");
							text.AddContent(21, poESwitch.Name + " Device List");
							text.CloseElement();
						}));
						stack.CloseComponent();
					}));
					row.CloseComponent();
				}));
				title.CloseComponent();
			}));

			builder.AddAttribute(22, "DialogContent", (RenderFragment)(content =>
			{
				content.OpenComponent<MudDataGrid<PoETableDevice>>(23);
				// Items is null while loading, or when neither source produced any rows.
				content.AddAttribute(24, "Items", tableDevices);
				content.AddAttribute(25, "Hover", true);
				content.AddAttribute(26, "Dense", true);
				content.AddAttribute(27, "Elevation", 3);
				// Bound to FirstRender, so the grid shows its loading indicator until the first
				// OnAfterRenderAsync has finished.
				content.AddAttribute(28, "Loading", FirstRender);
				content.AddAttribute(29, "FixedHeader", true);
				content.AddAttribute(30, "Striped", true);
				content.AddAttribute(31, "Bordered", true);
				content.AddAttribute(32, "HorizontalScrollbar", true);
				content.AddAttribute(33, "QuickFilter", _quickFilter);
				content.AddAttribute(34, "HeaderClass", "datagrid-header");

				content.AddAttribute(35, "ToolBarContent", (RenderFragment)(toolbar =>
				{
					toolbar.OpenComponent<MudSpacer>(36);
					toolbar.CloseComponent();

					toolbar.OpenComponent<MudTextField<string>>(38);
					toolbar.AddAttribute(39, "Placeholder", _SearchToolTips);
					toolbar.AddAttribute(40, "Adornment", Adornment.Start);
					toolbar.AddAttribute(41, "Immediate", true);
					toolbar.AddAttribute(42, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
					toolbar.AddAttribute(43, "IconSize", Size.Small);
					toolbar.AddAttribute(44, "Class", "mt-0");
					toolbar.AddAttribute(45, "Value", _searchString);
					toolbar.AddAttribute(46, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchString = value));
					toolbar.CloseComponent();
				}));

				content.AddAttribute(47, "Columns", (RenderFragment)(columns =>
				{
					// On the initial render only a skeleton is emitted, and the early return skips
					// every column definition.
					if (FirstRender)
					{
						columns.OpenComponent<MudSkeleton>(48);
						columns.AddAttribute(49, "Height", "100%");
						columns.AddAttribute(50, "Animation", Animation.Wave);
						columns.CloseComponent();
						return;
					}

					columns.OpenComponent<PropertyColumn<PoETableDevice, int>>(51);
					columns.AddAttribute(52, "Property", (Expression<Func<PoETableDevice, int>>)(x => x.port_no));
					// Each column title is the display name of its property, looked up through
					// PageHelper.
					columns.AddAttribute(53, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.port_no));
					columns.AddAttribute(54, "HeaderClass", "td-header");
					columns.AddAttribute(55, "CellStyle", "text-align:right");
					columns.AddAttribute(56, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						cell.AddContent(57, context.Item.port_no);
					}));
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, string>>(59);
					columns.AddAttribute(60, "Property", (Expression<Func<PoETableDevice, string>>)(x => x.device_type));
					columns.AddAttribute(61, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.device_type));
					columns.AddAttribute(62, "HeaderClass", "td-header");
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, string>>(64);
					columns.AddAttribute(65, "Property", (Expression<Func<PoETableDevice, string>>)(x => x.model_name));
					columns.AddAttribute(66, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.model_name));
					columns.AddAttribute(67, "HeaderClass", "td-header");
					columns.AddAttribute(68, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						cell.AddContent(69, context.Item.model_name);
					}));
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, string>>(71);
					columns.AddAttribute(72, "Property", (Expression<Func<PoETableDevice, string>>)(x => x.ip_addr));
					columns.AddAttribute(73, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.ip_addr));
					columns.AddAttribute(74, "HeaderClass", "td-header");
					columns.AddAttribute(75, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						cell.AddContent(76, context.Item.ip_addr);
					}));
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, string>>(78);
					columns.AddAttribute(79, "Property", (Expression<Func<PoETableDevice, string>>)(x => x.mac));
					columns.AddAttribute(80, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.mac));
					columns.AddAttribute(81, "HeaderClass", "td-header");
					columns.AddAttribute(82, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						// The MAC is shown in upper case. The quick filter ignores case, so
						// searching in either case still matches.
						cell.AddContent(83, context.Item.mac.ToUpper());
					}));
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, string>>(85);
					columns.AddAttribute(86, "Property", (Expression<Func<PoETableDevice, string>>)(x => x.link));
					columns.AddAttribute(87, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.link));
					columns.AddAttribute(88, "HeaderClass", "td-header");
					columns.AddAttribute(89, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						// Rows with extendMode get " (Extend Mode)" added to the link text. A null
						// link yields just that suffix, because the null-conditional gives null
						// and concatenation treats it as empty.
						if (context.Item.extendMode)
						{
							cell.AddContent(90, context.Item.link?.ToString() + " (Extend Mode)");
							return;
						}
						cell.AddContent(91, context.Item.link?.ToString());
					}));
					columns.CloseComponent();

					columns.OpenComponent<PropertyColumn<PoETableDevice, int>>(93);
					columns.AddAttribute(94, "Property", (Expression<Func<PoETableDevice, int>>)(x => x.poe_used));
					columns.AddAttribute(95, "Title", PageHelper.GetDisplayName<PoETableDevice>(p => p.poe_used));
					columns.AddAttribute(96, "HeaderClass", "td-header");
					columns.AddAttribute(97, "CellStyle", "text-align:right");
					columns.AddAttribute(98, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
					{
						// poe_used is divided by 10 as a double, so a stored 125 shows as "12.5 W"
						// and 80 shows as "8 W".
						cell.AddContent(99, $"{context.Item.poe_used / 10d} W");
					}));
					columns.CloseComponent();

					// The Reboot column is added only when the rows come from the live service
					// call.
					if (action == PoEDeviceTableAction.TakePoETableDeviceFromApi)
					{
						columns.OpenComponent<TemplateColumn<PoETableDevice>>(100);
						columns.AddAttribute(101, "HeaderClass", "td-header");
						columns.AddAttribute(102, "CellTemplate", (RenderFragment<CellContext<PoETableDevice>>)(context => cell =>
						{
							cell.OpenComponent<MudButton>(103);
							cell.AddAttribute(104, "Size", Size.Small);
							cell.AddAttribute(105, "Color", Color.Info);
							cell.AddAttribute(106, "Variant", Variant.Outlined);
							cell.AddAttribute(107, "Class", "dashboard-toolbar-action border-1 mud-border-info");
							cell.AddAttribute(108, "StartIcon", "\r\n<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><!--!Font Awesome Free 6.5.2 by @fontawesome - https://fontawesome.com License - https://fontawesome.com/license/free Copyright 2024 Fonticons, Inc.--><path d=\"M288 32c0-17.7-14.3-32-32-32s-32 14.3-32 32V256c0 17.7 14.3 32 32 32s32-14.3 32-32V32zM143.5 120.6c13.6-11.3 15.4-31.5 4.1-45.1s-31.5-15.4-45.1-4.1C49.7 115.4 16 181.8 16 256c0 132.5 107.5 240 240 240s240-107.5 240-240c0-74.2-33.8-140.6-86.6-184.6c-13.6-11.3-33.8-9.4-45.1 4.1s-9.4 33.8 4.1 45.1c38.9 32.3 63.5 81 63.5 135.4c0 97.2-78.8 176-176 176s-176-78.8-176-176c0-54.4 24.7-103.1 63.5-135.4z\"/></svg>");
							// Each button captures its own row and passes it to DoDeviceAction
							// when clicked.
							cell.AddAttribute(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, e => DoDeviceAction(context.Item)));
							cell.AddAttribute(110, "ChildContent", (RenderFragment)(button =>
							{
								button.OpenComponent<MudText>(111);
								button.AddAttribute(112, "Typo", Typo.subtitle1);
								button.AddAttribute(113, "Color", Color.Info);
								button.AddAttribute(114, "ChildContent", (RenderFragment)(label =>
								{
									label.AddContent(115, "Reboot");
								}));
								button.CloseComponent();
							}));
							cell.CloseComponent();
						}));
						columns.CloseComponent();
					}
				}));

				content.AddAttribute(116, "PagerContent", (RenderFragment)(pager =>
				{
					pager.OpenComponent<MudDataGridPager<PoETableDevice>>(117);
					// Users can choose 20 or 30 rows per page.
					pager.AddAttribute(118, "PageSizeOptions", new int[] { 20, 30 });
					pager.CloseComponent();
				}));
				content.CloseComponent();
			}));
			builder.CloseComponent();
		}
    }
}
