using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Domain.Models;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Utilities;
using BriveTraClient = BriveTra.Client;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView
{
	private static IDockable? FindDockableById(IDockable? dockable, string id, HashSet<IDockable>? visited = null)
	{
		if (dockable == null)
		{
			return null;
		}
		// The visited set compares by reference, so a dockable reachable twice, or a cycle in
		// VisibleDockables, is entered only once, whatever Equals the dockable defines.
		visited = visited ?? new HashSet<IDockable>((IEqualityComparer<IDockable>?)ReferenceEqualityComparer.Instance);
		if (!visited.Add(dockable))
		{
			return null;
		}
		if (dockable.Id == id)
		{
			return dockable;
		}
		if (dockable is IDock dock && dock.VisibleDockables != null)
		{
			foreach (IDockable item in dock.VisibleDockables)
			{
				IDockable? foundDockable = FindDockableById(item, id, visited);
				if (foundDockable != null)
				{
					return foundDockable;
				}
			}
		}
		return null;
	}

	private static IDockable? FindDockableByTitle(IDockable? dockable, string title, HashSet<IDockable>? visited = null)
	{
		if (dockable == null)
		{
			return null;
		}
		// Same reference-based visited set as the Id search. When two dockables share a title, the
		// first one found depth-first is returned.
		visited = visited ?? new HashSet<IDockable>((IEqualityComparer<IDockable>?)ReferenceEqualityComparer.Instance);
		if (!visited.Add(dockable))
		{
			return null;
		}
		if (dockable.Title == title)
		{
			return dockable;
		}
		if (dockable is IDock dock && dock.VisibleDockables != null)
		{
			foreach (IDockable item in dock.VisibleDockables)
			{
				IDockable? foundDockable = FindDockableByTitle(item, title, visited);
				if (foundDockable != null)
				{
					return foundDockable;
				}
			}
		}
		return null;
	}

	private void OnUnloaded(object? sender, RoutedEventArgs e)
	{
		// Drag handlers are detached first. Column settings are saved before the column-change
		// subscription is removed.
		DetachSymbolsDataGridDragHandlers();
		SaveColumnSettingsAsync();
		UnsubscribeFromColumnChanges();
		SaveMarketWatchStateAsync();
		// The timer is stopped and unhooked before the field is cleared, so no tick can reach this
		// view after it unloads.
		if (_clockTimer != null)
		{
			_clockTimer.Stop();
			_clockTimer.Tick -= ClockTimer_Tick;
			_clockTimer = null;
		}
		if (_viewModel != null)
		{
			_viewModel.ColumnsChanged -= RebuildOptionalColumns;
		}
		if (_detailsViewModel != null)
		{
			_detailsViewModel.PropertyChanged -= OnDetailsViewModelPropertyChanged;
		}
		// These services are singletons. Without unsubscribing here, they would keep calling into
		// this unloaded view.
		AuthenticationService.Instance.OnAuthenticationChanged -= OnAuthenticationChanged;
		ThemeService.Instance.ThemeChanged -= OnViewThemeChanged;
		CleanupTicksChart();
		CleanupTradingPanel();
	}

	/// <summary>
	/// A press anywhere inside one of these editors counts, including the inner parts of its
	/// template, not only the control itself.
	/// </summary>
	private static bool IsInputFocusSource(object? source)
	{
		Visual? visual = source as Visual;
		return source is TextBox || visual?.FindAncestorOfType<TextBox>() != null
			|| source is NumericUpDown || visual?.FindAncestorOfType<NumericUpDown>() != null
			|| source is AutoCompleteBox || visual?.FindAncestorOfType<AutoCompleteBox>() != null
			|| source is ComboBox || visual?.FindAncestorOfType<ComboBox>() != null;
	}

	/// <summary>
	/// Seleciona a primeira symbol cujo nome comeca com o prefixo digitado
	/// (case-insensitive). Se nao houver prefixo exato, cai no primeiro com o
	/// prefixo em substring. Rola a grid para a linha encontrada.
	/// Retorna o symbol que casou (para o caller usar no Enter, se quiser).
	/// </summary>
	private MarketSymbol? JumpToSymbolByPrefix(string query)
	{
		if (_viewModel == null || SymbolsDataGrid == null || string.IsNullOrEmpty(query))
		{
			return null;
		}

		// Prefix matches win over substring matches, and within each pass the first symbol in
		// Symbols order wins. For example, "eur" picks "EURUSD" ahead of an earlier "XEUR".
		MarketSymbol? match = _viewModel.Symbols.FirstOrDefault((MarketSymbol s) =>
			s.Symbol != null && s.Symbol.StartsWith(query, System.StringComparison.OrdinalIgnoreCase));
		match ??= _viewModel.Symbols.FirstOrDefault((MarketSymbol s) =>
			s.Symbol != null && s.Symbol.Contains(query, System.StringComparison.OrdinalIgnoreCase));

		if (match == null)
		{
			return null;
		}

		// The flag is raised only while the selection is changed and the grid is scrolled. The
		// finally block clears it even if either step throws.
		_isHighlightNavigating = true;
		try
		{
			SymbolsDataGrid.SelectedItem = match;
			SymbolsDataGrid.ScrollIntoView(match, null);
		}
		finally
		{
			_isHighlightNavigating = false;
		}
		return match;
	}

	private void OpenChartFor(MarketSymbol symbol)
	{
		if (_viewModel == null || symbol == null || string.IsNullOrEmpty(symbol.Symbol))
		{
			return;
		}

		// The single-click handling runs first. The double-click handling then receives
		// CurrentSelectedSymbol as it stands after that call.
		_viewModel.HandleSymbolSingleClick(symbol);
		_viewModel.HandleSymbolDoubleClick(symbol, _viewModel.CurrentSelectedSymbol);
	}

	/// <summary>
	/// Captura digitacao "tipo-MT5": cada caractere eh acumulado no buffer e
	/// usado para pular para o primeiro simbolo que comeca com o texto. Buffer
	/// reseta apos <see cref="TypeAheadResetAfter"/> de inatividade.
	/// </summary>
	private void OnMarketWatchTextInput(object? sender, Avalonia.Input.TextInputEventArgs e)
	{
		try
		{
			if (_viewModel == null || e.Handled)
			{
				return;
			}

			// Campo editavel focado? Deixa o TextBox pegar o caractere.
			if (IsInputFocusSource(e.Source))
			{
				return;
			}

			string? text = e.Text;
			if (string.IsNullOrEmpty(text))
			{
				return;
			}

			// Ignora caracteres de controle (Enter, Esc, Tab, Backspace) — esses
			// sao tratados separadamente no KeyDown.
			if (char.IsControl(text[0]))
			{
				return;
			}

			// Reseta o buffer se passou tempo demais desde a ultima tecla.
			DateTime now = DateTime.UtcNow;
			if (now - _typeAheadLastKeyUtc > TypeAheadResetAfter)
			{
				_typeAheadBuffer = string.Empty;
			}
			_typeAheadLastKeyUtc = now;

			_typeAheadBuffer += text;

			// 1a tentativa: sequencia acumulada (prefixo maior, mais preciso).
			MarketSymbol? match = JumpToSymbolByPrefix(_typeAheadBuffer);

			// 2a tentativa (fallback): se nao casou, reseta o buffer e usa so o
			// caractere atual como recomeco. Assim o usuario nao fica "preso"
			// numa sequencia sem match.
			if (match == null && _typeAheadBuffer.Length > 1)
			{
				_typeAheadBuffer = text;
				JumpToSymbolByPrefix(_typeAheadBuffer);
			}

			// The key is consumed even when neither attempt matched, so it never reaches other
			// handlers.
			e.Handled = true;
		}
		catch (System.Exception)
		{
		}
	}

	/// <summary>
	/// Trata teclas navegacionais e comandos da MarketWatch.
	/// Teclas tratadas:
	///  - Enter: abre o grafico do simbolo atualmente selecionado e reseta o buffer.
	///  - Esc : reseta o buffer de digitacao "tipo-MT5" (nao fecha nada).
	///  - F10 : reseta o buffer e aciona o mesmo comando do botao de maximizar.
	///  - Backspace: remove o ultimo caractere do buffer e re-jumpa.
	/// Exceto F10, tudo eh ignorado quando o foco esta em TextBox / NumericUpDown /
	/// AutoComplete / ComboBox para nao interferir na digitacao do usuario.
	/// </summary>
	private void OnMarketWatchKeyDown(object? sender, KeyEventArgs e)
	{
		try
		{
			if (_viewModel == null || e.Handled)
			{
				return;
			}

			// F10 funciona mesmo com foco em campo editavel.
			if (e.Key == Key.F10)
			{
				_typeAheadBuffer = string.Empty;
				OnMaximizeClicked(sender, e);
				e.Handled = true;
				return;
			}

			// Qualquer outro comando só dispara quando o foco não está em um
			// campo editável.
			if (IsInputFocusSource(e.Source))
			{
				return;
			}

			switch (e.Key)
			{
				case Key.Enter:
					// The grid's own selection is preferred. The view model's selected symbol is
					// used only when the grid has none.
					MarketSymbol? currentSymbol = SymbolsDataGrid?.SelectedItem as MarketSymbol
						?? _viewModel.GetCurrentSelectedSymbol();
					if (currentSymbol != null)
					{
						// Limpa o buffer ANTES de abrir o grafico para que a tecla
						// Enter nao seja interpretada como inicio de uma nova
						// sequencia de busca.
						_typeAheadBuffer = string.Empty;
						OpenChartFor(currentSymbol);
						e.Handled = true;
					}
					break;

				case Key.Escape:
					// Apenas limpa o buffer — NAO fechamos a janela aqui,
					// caso o usuario esteja usando outra funcionalidade
					// (dialogo aberto, etc.).
					_typeAheadBuffer = string.Empty;
					e.Handled = true;
					break;

				case Key.Back:
					if (_typeAheadBuffer.Length > 0)
					{
						// This drops the last character. If the buffer becomes empty, there is no
						// jump and the current selection stays.
						_typeAheadBuffer = _typeAheadBuffer[..^1];
						_typeAheadLastKeyUtc = DateTime.UtcNow;
						if (_typeAheadBuffer.Length > 0)
						{
							JumpToSymbolByPrefix(_typeAheadBuffer);
						}
						e.Handled = true;
					}
					break;
			}
		}
		catch (System.Exception)
		{
		}
	}

	private DataGridTemplateColumn CreateOptionalColumn(MarketWatchColumn key, string header)
	{
		DataGridTemplateColumn dataGridTemplateColumn = new DataGridTemplateColumn
		{
			Header = header,
			Tag = "column",
			MinWidth = 28.0,
			Width = new DataGridLength(68.0),
			CanUserReorder = true,
			CanUserResize = true,
			CanUserSort = false
		};
		DataGridTemplateColumn column = dataGridTemplateColumn;
		// Column keys without a case get a cell bound to an empty path.
		column.CellTemplate = key switch
		{
			MarketWatchColumn.Bid => MakeColoredCell("BidText", "BidColor"),
			MarketWatchColumn.Ask => MakeColoredCell("AskText", "AskColor"),
			MarketWatchColumn.High => MakeColoredCell("HighText", "HighColor"),
			MarketWatchColumn.Low => MakeColoredCell("LowText", "LowColor"),
			MarketWatchColumn.Time => MakeColoredCell("TimeText", "TimeColor"),
			MarketWatchColumn.Volume => MakeTextCell("Volume"),
			MarketWatchColumn.Spread => MakeTextCell("SpreadText"),
			MarketWatchColumn.DailyChange => MakeColoredCell("DailyChangeText", "DailyChangeColor"),
			MarketWatchColumn.Source => MakeTextCell("Source"),
			MarketWatchColumn.TickSize => MakeTextCell("TickSize"),
			MarketWatchColumn.TickValue => MakeTextCell("TickValue"),
			MarketWatchColumn.FaceValue => MakeTextCell("FaceValue"),
			MarketWatchColumn.AccruedInterest => MakeTextCell("AccruedInterest"),
			MarketWatchColumn.InitialMargin => MakeTextCell("InitialMargin"),
			MarketWatchColumn.MaintenanceMargin => MakeTextCell("MaintenanceMargin"),
			MarketWatchColumn.InitialBuyMargin => MakeTextCell("InitialBuyMargin"),
			MarketWatchColumn.InitialSellMargin => MakeTextCell("InitialSellMargin"),
			MarketWatchColumn.LowerLimit => MakeTextCell("LowerLimit"),
			MarketWatchColumn.UpperLimit => MakeTextCell("UpperLimit"),
			MarketWatchColumn.SettlementPrice => MakeTextCell("SettlementPrice"),
			MarketWatchColumn.VolumeHigh => MakeTextCell("VolumeHigh"),
			MarketWatchColumn.VolumeLow => MakeTextCell("VolumeLow"),
			MarketWatchColumn.Deals => MakeTextCell("Deals"),
			MarketWatchColumn.DealsVolume => MakeTextCell("DealsVolume"),
			MarketWatchColumn.Turnover => MakeTextCell("Turnover"),
			MarketWatchColumn.OpenInterest => MakeTextCell("OpenInterest"),
			MarketWatchColumn.BuyOrders => MakeTextCell("BuyOrders"),
			MarketWatchColumn.BuyVolume => MakeTextCell("BuyVolume"),
			MarketWatchColumn.SellOrders => MakeTextCell("SellOrders"),
			MarketWatchColumn.SellVolume => MakeTextCell("SellVolume"),
			MarketWatchColumn.OpenPrice => MakeTextCell("OpenPrice"),
			MarketWatchColumn.ClosePrice => MakeTextCell("ClosePrice"),
			MarketWatchColumn.AverageWeightedPrice => MakeTextCell("AverageWeightedPrice"),
			MarketWatchColumn.Volatility => MakeTextCell("Volatility"),
			MarketWatchColumn.TheoreticalPrice => MakeTextCell("TheoreticalPrice"),
			MarketWatchColumn.Delta => MakeTextCell("Delta"),
			MarketWatchColumn.Theta => MakeTextCell("Theta"),
			MarketWatchColumn.Gamma => MakeTextCell("Gamma"),
			MarketWatchColumn.Vega => MakeTextCell("Vega"),
			MarketWatchColumn.Rho => MakeTextCell("Rho"),
			MarketWatchColumn.Omega => MakeTextCell("Omega"),
			MarketWatchColumn.Sensitivity => MakeTextCell("Sensitivity"),
			_ => MakeTextCell(""),
		};
		return dataGridTemplateColumn;
	}

	private static IDataTemplate MakeTextCell(string bindingPath)
	{
		return new FuncDataTemplate<MarketSymbol>((MarketSymbol _, INameScope _) => new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding(bindingPath)
			{
				ConverterCulture = CultureInfo.InvariantCulture
			},
			Padding = new Thickness(4.0, 0.0, 0.0, 0.0),
			HorizontalAlignment = HorizontalAlignment.Left,
			TextAlignment = TextAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily("Segoe UI, Arial, sans-serif"),
			FontSize = 11.0,
			FontWeight = FontWeight.Normal,
			TextTrimming = TextTrimming.None,
			TextWrapping = TextWrapping.NoWrap
		}, false);
	}

	private static IDataTemplate MakeColoredCell(string bindingPath, string colorPath)
	{
		return new FuncDataTemplate<MarketSymbol>((MarketSymbol _, INameScope _) => new TextBlock
		{
			[!TextBlock.TextProperty] = new Binding(bindingPath)
			{
				ConverterCulture = CultureInfo.InvariantCulture
			},
			[!TextBlock.ForegroundProperty] = new Binding(colorPath),
			Padding = new Thickness(4.0, 0.0, 4.0, 0.0),
			HorizontalAlignment = HorizontalAlignment.Left,
			TextAlignment = TextAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily("Segoe UI, Arial, sans-serif"),
			FontSize = 11.0,
			FontWeight = FontWeight.Normal,
			TextTrimming = TextTrimming.None,
			TextWrapping = TextWrapping.NoWrap
		}, false);
	}

	private async void OnExportClicked(object? sender, RoutedEventArgs e)
	{
		if (_viewModel == null)
		{
			return;
		}
		// The CSV is built before the picker opens, so it holds the prices as they were at the
		// click, not at save time.
		string content = BuildCsv(_viewModel.Symbols);
		TopLevel? topLevel = TopLevel.GetTopLevel(this);
		if (topLevel?.StorageProvider == null)
		{
			return;
		}
		IStorageFile? storageFile = await topLevel.StorageProvider.SaveFilePickerAsync(
			new FilePickerSaveOptions
			{
				Title = "Export Symbols",
				SuggestedFileName = $"symbols-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
				DefaultExtension = "csv",
				FileTypeChoices = [
					new FilePickerFileType("CSV")
					{
						Patterns = ["*.csv"]
					}
				]
			});
		if (storageFile == null)
		{
			return;
		}
		// The writer is disposed before the stream (reverse declaration order), so its buffer is
		// flushed into the file before the file closes.
		await using Stream fileStream = await storageFile.OpenWriteAsync();
		// The true argument writes a UTF-8 byte order mark at the start of the file.
		await using StreamWriter streamWriter = new StreamWriter(fileStream, new UTF8Encoding(true));
		await streamWriter.WriteAsync(content);
	}

	private static string BuildCsv(IEnumerable<MarketSymbol> symbols)
	{
		// Prices, spread (in points) and daily change are written as the grid shows them, with the
		// symbol's digits and the invariant culture's '.', whatever the OS culture.
		static string Format(MarketSymbol s, bool bid) => bid ? s.BidText : s.AskText;

		static string FormatSpread(MarketSymbol s) => s.SpreadText;

		static string GetDailyChangeText(MarketSymbol s) => s.DailyChangeText;

		StringBuilder stringBuilder = new StringBuilder();
		// The header ends with ';' just as every row does, so each line has the same number of
		// separators.
		stringBuilder.AppendLine("Symbol;Bid;Ask;Spread;Daily Change;");
		foreach (MarketSymbol symbol in symbols)
		{
			string symbolText = symbol.Symbol ?? "";
			string bidText = Format(symbol, true);
			string askText = Format(symbol, false);
			string spreadText = FormatSpread(symbol);
			string dailyChangeText = GetDailyChangeText(symbol);
			stringBuilder
				.Append(symbolText).Append(';')
				.Append(bidText).Append(';')
				.Append(askText).Append(';')
				.Append(spreadText).Append(';')
				.Append(dailyChangeText).Append(';')
				;
			stringBuilder.AppendLine();
		}
		return stringBuilder.ToString();
	}

	private async void OnSpecificationClicked(object? sender, RoutedEventArgs e)
	{
		if (!(_viewModel == null))
		{
			MarketSymbol currentSelectedSymbol = _viewModel.GetCurrentSelectedSymbol();
			if (!(currentSelectedSymbol == null))
			{
				Symbol symbol = await _viewModel.GetSymbolByIdAsync(currentSelectedSymbol.SymbolId);
				if (!(symbol == null))
				{
					WindowPinningHelper.ShowPinnedToMain(new SymbolSpecificationWindow
					{
						DataContext = new SymbolSpecificationViewModel(symbol)
					});
				}
			}
		}
	}

	private void RebuildOptionalColumns()
	{
		if (_viewModel == null || SymbolsDataGrid == null)
		{
			return;
		}
		// Several ColumnsChanged events that arrive before the posted work runs lead to a single
		// rebuild. The flag is cleared both on the early return and in the outer finally.
		if (_rebuildQueued)
		{
			return;
		}
		_rebuildQueued = true;

		Dispatcher.UIThread.Post(delegate
		{
			try
			{
				if (_viewModel == null || SymbolsDataGrid == null)
				{
					_rebuildQueued = false;
					return;
				}
				// Salva refs ANTES de desatar — em caso de exceção o
				// finally precisa conseguir reanexar o DataGrid nos
				// valores prévios em vez de deixá-lo sem ItemsSource
				// (que tornaria a MarketWatch um painel vazio).
				IEnumerable? previousItemsSource = SymbolsDataGrid.ItemsSource
					?? _viewModel.Symbols;
				object? previousSelection = SymbolsDataGrid.SelectedItem;

				SymbolsDataGrid.ItemsSource = null;
				try
				{
					DetachSymbolsDataGridDragHandlers();
					// Mantem apenas a primeira coluna e remove as opcionais.
					foreach (DataGridColumn column in SymbolsDataGrid.Columns.Skip(1).ToList())
					{
						SymbolsDataGrid.Columns.Remove(column);
					}
					// Columns are added in the order of ColumnOptions, which sets their on-screen
					// order after the first column.
					foreach (ColumnOption item in from x in _viewModel.ColumnOptions
												  where x.IsChecked
												  select x)
					{
						SymbolsDataGrid.Columns.Add(CreateOptionalColumn(item.Key, item.Header));
					}
				}
				finally
				{
					// These steps run even if column creation throws, so the grid always gets its
					// rows, selection and drag handlers back.
					SymbolsDataGrid.ItemsSource = previousItemsSource;
					SymbolsDataGrid.SelectedItem = previousSelection;
					EnsureSymbolsDataGridItemsSource();
					AttachSymbolsDataGridDragHandlers();
				}
			}
			catch (System.Exception)
			{
			}
			finally
			{
				_rebuildQueued = false;
			}
		});
	}

	/// <summary>
	/// Prepara o arraste da janela a partir de um clique esquerdo que nao
	/// caia nas bordas, em campos editaveis, barras de rolagem, cabecalhos
	/// de coluna ou sobre um simbolo sendo arrastado.
	/// </summary>
	private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		PointerPoint currentPoint = e.GetCurrentPoint(this);
		PointerPointProperties properties = currentPoint.Properties;
		if (!properties.IsLeftButtonPressed)
		{
			return;
		}
		// Pinned: não arrasta a própria janela.
		if (_isPinned)
		{
			return;
		}

		// Não iniciar drag enquanto o PanelEdgeResizeHelper está interagindo.
		if (GARVARIA.UI.Helpers.PanelEdgeResizeHelper.IsInteracting)
		{
			return;
		}

		Point position = e.GetPosition(this);
		double width = base.Bounds.Width;
		double height = base.Bounds.Height;
		// The edge band applies only when the panel is larger than 2px in both directions.
		// Example: at width 200, presses with X <= 6 or X >= 194 do not start a drag.
		if (width > 2.0 && height > 2.0)
		{
			// Ignora cliques na faixa de 6px junto às bordas.
			if (position.X <= 6.0 || position.X >= width - 6.0 || position.Y <= 6.0 || position.Y >= height - 6.0)
			{
				return;
			}
		}
		// Não iniciar drag quando o press foi em campos editáveis ou
		// cabeçalho/scroll da grid — mas o clique em si não é consumido
		// para não sabotar interações secundárias.
		Visual? visual = e.Source as Visual;
		if (visual is TextBox || visual?.FindAncestorOfType<TextBox>() != null)
		{
			return;
		}
		if (visual is ScrollBar || visual?.FindAncestorOfType<ScrollBar>() != null)
		{
			return;
		}
		if (visual is DataGridColumnHeader || visual?.FindAncestorOfType<DataGridColumnHeader>() != null)
		{
			return;
		}
		// No window drag starts while a symbol drag is under way.
		if (_draggedSymbol != null)
		{
			return;
		}
		// This only marks a drag as pending. The drag itself is flagged as not yet active.
		_windowDragPending = true;
		_isTitleBarDragging = false;
		_needsDragRecalibration = false;
		_titleBarDragStartPoint = e.GetPosition(this);
		_clickOffsetInView = _titleBarDragStartPoint;
		// The screen-space start point and window position are taken only when a Window ancestor
		// exists. Without one, the previous values are kept.
		if (this.FindAncestorOfType<Window>() is var window && window != null)
		{
			_dragScreenStartPos = window.PointToScreen(e.GetPosition(window));
			_dragWindowStartPos = window.Position;
		}
	}
}
