/*
 * Holds the palette state for the active drawing: the culvert settings loaded from it, the
 * selected one, the combo-box option lists and the result of a live calculation. Every change to
 * the selected settings runs Recalculate, which fills the summary, warnings and error texts.
 * Build, move, erase and delete run in the document's command context through Run; Run sets IsBusy
 * and reports the outcome in Status. Reload is called from outside when the palette is shown or
 * the document changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Geometry;
using Culvert.Acad.Model;
using Culvert.Acad.Services;
using Culvert.Acad.Storage;
using Culvert.Core;
using Kartogram.Civil.Infrastructure;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Culvert.Acad.UI
{
    /// <summary>Пункт выпадающего списка: значение и подпись для интерфейса.</summary>
    public sealed class Option<T>
    {
        public T Value { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Состояние палитры водопропускных труб.
    /// </summary>
    public sealed class CulvertViewModel : ObservableObject
    {
        /// <summary>
        /// The Russian culture gives decimal commas in the diameter labels and in the summary
        /// numbers.
        /// </summary>
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public CulvertViewModel()
        {
            License = new PrilaRel.Shared.Licensing.LicensePanel(CulvertService.License, "Водопропускные трубы",
                msg => SetStatus(msg), null);
            // When the license state flips, WPF is asked to re-query CanExecute, so the
            // license-dependent buttons enable or disable at once.
            License.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PrilaRel.Shared.Licensing.LicensePanel.LicenseOk))
                    CommandManager.InvalidateRequerySuggested();
            };

            // Creating needs only an open drawing. Deleting, building, erasing and moving need a
            // selected culvert and a valid license, and erasing and moving also need an existing
            // drawing. Every command is disabled while IsBusy is set.
            NewCommand = new RelayCommand(NewCulvert, () => HasDocument && !IsBusy);
            DeleteCommand = new RelayCommand(DeleteCulvert, () => HasCurrent && !IsBusy && License.LicenseOk);
            RefreshCommand = new RelayCommand(Reload, () => !IsBusy);
            BuildCommand = new RelayCommand(Build, () => HasCurrent && !IsBusy && License.LicenseOk);
            EraseCommand = new RelayCommand(EraseDrawing, () => HasCurrent && Current.HasDrawing && !IsBusy && License.LicenseOk);
            MoveCommand = new RelayCommand(Move, () => HasCurrent && Current.HasDrawing && !IsBusy && License.LicenseOk);
        }

        public ICommand NewCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand BuildCommand { get; }
        public ICommand EraseCommand { get; }
        public ICommand MoveCommand { get; }

        /// <summary>Панель лицензии для привязок разметки (свойство License — internal).</summary>
        public object LicenseView => License;

        internal PrilaRel.Shared.Licensing.LicensePanel License { get; }

        public ObservableCollection<CulvertSettings> Culverts { get; } = new ObservableCollection<CulvertSettings>();

        /// <summary>
        /// Catalog diameters are divided by 1000 and shown in metres with two decimals, so 1500
        /// becomes "1,50 м".
        /// </summary>
        public IReadOnlyList<Option<int>> Diameters { get; } = Catalog.Diameters
            .Select(d => new Option<int> { Value = d, Name = (d / 1000.0).ToString("0.00", Ru) + " м" })
            .ToList();

        /// <summary>
        /// This list is rebuilt by UpdateFoundations because the allowed foundation types depend on
        /// the diameter.
        /// </summary>
        public ObservableCollection<Option<FoundationType>> Foundations { get; } = new ObservableCollection<Option<FoundationType>>();

        public IReadOnlyList<Option<SubsoilType>> Subsoils { get; } = new[]
        {
            new Option<SubsoilType> { Value = SubsoilType.Sand, Name = "Пески, галечник, гравий — 1/80·H" },
            new Option<SubsoilType> { Value = SubsoilType.Clay, Name = "Глины, суглинки, супеси — 1/50·H" },
            new Option<SubsoilType> { Value = SubsoilType.Rock, Name = "Скала — не назначается" },
        };

        public IReadOnlyList<Option<double>> Scales { get; } = new[]
        {
            new Option<double> { Value = 50, Name = "1:50" },
            new Option<double> { Value = 100, Name = "1:100" },
            new Option<double> { Value = 200, Name = "1:200" },
        };

        public ObservableCollection<string> Warnings { get; } = new ObservableCollection<string>();

        private CulvertSettings _current;
        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old settings object to the
        /// new one, so only edits of the selected culvert trigger a recalculation. Assigning the
        /// same instance again does nothing.
        /// </summary>
        public CulvertSettings Current
        {
            get => _current;
            set
            {
                if (ReferenceEquals(_current, value)) return;
                if (_current != null) _current.PropertyChanged -= OnCurrentChanged;
                _current = value;
                if (_current != null) _current.PropertyChanged += OnCurrentChanged;
                OnPropertyChanged(nameof(Current));
                OnPropertyChanged(nameof(HasCurrent));
                UpdateFoundations();
                Recalculate();
            }
        }

        public bool HasCurrent => _current != null;

        public bool HasDocument
        {
            get
            {
                try { return App.DocumentManager.MdiActiveDocument != null; }
                catch (Exception) { return false; }
            }
        }

        private string _documentName;
        public string DocumentName { get => _documentName; private set => Set(ref _documentName, value); }

        private string _status = "Готово";
        public string Status { get => _status; private set => Set(ref _status, value); }
        private bool _statusIsError;
        public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // A change of IsBusy makes WPF re-query every command, so the buttons grey out while a
            // command runs.
            private set { if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>Версия сборки для подписи в палитре.</summary>
        public string Version => "v" + typeof(CulvertViewModel).Assembly.GetName().Version.ToString(3);

        private string _error;
        public string Error
        {
            get => _error;
            private set { if (Set(ref _error, value)) { OnPropertyChanged(nameof(HasError)); CommandManager.InvalidateRequerySuggested(); } }
        }
        public bool HasError => _error != null;

        /// <summary>
        /// Ошибка компоновки звеньев: при автоматическом подборе звеньев решение
        /// есть, но заданная вручную компоновка не подходит.
        /// </summary>
        private string _layoutError;
        public string LayoutError
        {
            get => _layoutError;
            private set { if (Set(ref _layoutError, value)) OnPropertyChanged(nameof(HasLayoutError)); }
        }
        public bool HasLayoutError => _layoutError != null;

        private string _summary = "";
        public string Summary { get => _summary; private set => Set(ref _summary, value); }

        public bool HasDrawing => HasCurrent && Current.HasDrawing;
        public bool HeadsAvailable => true;

        /// <summary>
        /// Set when Recalculate has put an input error into Status. The next successful calculation
        /// then resets Status to "Готово" without overwriting other messages.
        /// </summary>
        private bool _inputErrorShown;

        private void SetStatus(string text, bool error = false)
        {
            Status = text;
            StatusIsError = error;
        }

        private void OnCurrentChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Текст автоматической компоновки звеньев записывает сам Recalculate — повторный пересчёт не нужен.
            if (e.PropertyName == nameof(CulvertSettings.LinkLayoutText) && _current.LinkAuto)
                return;
            // A new diameter may rule out the current foundation, so the foundation list is
            // rebuilt first.
            if (e.PropertyName == nameof(CulvertSettings.Diameter))
                UpdateFoundations();
            if (e.PropertyName == nameof(HasDrawing))
                OnPropertyChanged(nameof(HasDrawing));
            // Name and HasDrawing do not affect the calculation. Every other property, including
            // the insertion point, triggers a recalculation.
            if (e.PropertyName != nameof(CulvertSettings.Name) && e.PropertyName != nameof(CulvertSettings.HasDrawing))
                Recalculate();
            // Once a drawing exists, a parameter change marks it as stale. Insertion-point changes
            // are excluded because they come from picking in Build or Move, which set their own
            // status.
            if (HasDrawing && e.PropertyName != nameof(HasDrawing)
                && e.PropertyName != nameof(CulvertSettings.InsertX) && e.PropertyName != nameof(CulvertSettings.InsertY))
                SetStatus("Параметры изменены — нажмите «Перестроить»");
        }

        /// <summary>
        /// Fills Foundations with the types the catalog allows for the current diameter. If the
        /// selected foundation is not among them, the first allowed type is assigned, which needs
        /// the catalog to return at least one type. Otherwise Current is announced again, so
        /// bindings on it re-read their values against the new list.
        /// </summary>
        private void UpdateFoundations()
        {
            Foundations.Clear();
            if (_current == null)
                return;
            var names = new Dictionary<FoundationType, string>
            {
                [FoundationType.Cushion] = "Без фундамента (гравийно-песчаная подушка)",
                [FoundationType.Type1] = "Тип 1 — лекальные блоки",
                [FoundationType.Type3] = "Тип 3 — монолитный бетон",
            };
            var allowed = Catalog.FoundationsFor(_current.Diameter).ToList();
            foreach (var f in allowed)
                Foundations.Add(new Option<FoundationType> { Value = f, Name = names[f] });
            if (!allowed.Contains(_current.Foundation))
                _current.Foundation = allowed[0];
            else
                OnPropertyChanged(nameof(Current));
        }

        /// <summary>
        /// Only UserException is caught here, so other exceptions from the calculation propagate to
        /// the caller.
        /// </summary>
        private void Recalculate()
        {
            Warnings.Clear();
            if (_current == null)
            {
                Summary = "";
                Error = null;
                LayoutError = null;
                return;
            }
            try
            {
                var r = CulvertService.Calculate(_current);
                Error = null;
                LayoutError = null;
                if (_inputErrorShown)
                {
                    _inputErrorShown = false;
                    SetStatus("Готово");
                }
                // With automatic layout, the chosen links are written back to the settings as
                // text. OnCurrentChanged ignores that change, so it does not start another
                // recalculation.
                if (_current.LinkAuto)
                    _current.LinkLayoutText = LinkLayout.Format(r.LinkLayout);
                Summary = string.Format(Ru, "Длина трубы {0:0.00} м · звеньев {1} шт.: {2}\n" +
                          "Высота насыпи {3:0.00} м · уклон лотка {4:0.000}",
                          r.Length / 1000.0, r.LinkCount, r.LinkMarks, r.FillHeight, r.Slope);
                foreach (var w in r.Warnings)
                    Warnings.Add(w);
            }
            catch (UserException ex)
            {
                Error = ex.Message;
                Summary = "";
                // LayoutError is set only when IsLayoutError blames the manual link layout; the
                // status line then names the layout instead of the input data.
                LayoutError = IsLayoutError() ? ex.Message : null;
                _inputErrorShown = true;
                SetStatus(LayoutError != null ? "Компоновка звеньев: решение не найдено" : "Ошибка исходных данных — см. «Расчёт»",
                    error: true);
            }
        }

        /// <summary>
        /// Отличает ошибку компоновки звеньев от ошибки входных данных: если без
        /// заданной вручную компоновки (с автоматическим подбором звеньев) решение
        /// находится, ошибка — в компоновке.
        /// </summary>
        private bool IsLayoutError()
        {
            // Automatic layout can't be the cause of a layout error.
            if (_current.LinkAuto)
                return false;
            CulvertInput input;
            try
            {
                input = _current.ToInput();
            }
            catch (ArgumentException)
            {
                return true;
            }
            // A null LinkLayout makes the design pick the links automatically. If that design
            // succeeds, only the manual layout was at fault. An ArgumentException means the data
            // themselves are invalid.
            input.LinkLayout = null;
            try
            {
                Designer.Design(input);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void ShowInputError()
        {
            string hint = LayoutError != null
                ? "\n\nИсправьте компоновку звеньев или включите «Авто» — тогда звенья подберутся автоматически."
                : "\n\nИсправьте исходные данные в палитре.";
            MessageBox.Show(Error + hint, "Водопропускные трубы — решение не найдено",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------------------------------------------------------------- documents

        public void Reload()
        {
            // The list is cleared and the license refreshed even when no document is open, so the
            // palette shows an empty state.
            var doc = App.DocumentManager.MdiActiveDocument;
            Culverts.Clear();
            License.Refresh();
            if (doc == null)
            {
                DocumentName = "Нет открытого чертежа";
                Current = null;
                return;
            }
            DocumentName = Path.GetFileName(doc.Name);
            // The selection is remembered by Id because the list is refilled, so it is matched
            // again after loading.
            string keep = _current?.Id;
            try
            {
                foreach (var s in CulvertStore.LoadAll(doc.Database))
                    Culverts.Add(s);
                SetStatus("Готово");
            }
            catch (Exception ex)
            {
                // A read failure keeps whatever was loaded before the exception, and a selection
                // is still made below.
                SetStatus("Не удалось прочитать чертёж: " + ex.Message, error: true);
            }
            // The selection falls back from the remembered Id to the first culvert, then to a new
            // unsaved default. The default is added to the list so that the combo box can show it.
            Current = Culverts.FirstOrDefault(c => c.Id == keep) ?? Culverts.FirstOrDefault() ?? CreateDefault();
            if (!Culverts.Contains(Current))
                Culverts.Add(Current);
        }

        /// <summary>
        /// Picks the lowest free number: with "Труба 1" and "Труба 3" present, the new one is named
        /// "Труба 2".
        /// </summary>
        private CulvertSettings CreateDefault()
        {
            int n = 1;
            while (Culverts.Any(c => c.Name == "Труба " + n)) n++;
            return new CulvertSettings { Name = "Труба " + n };
        }

        /// <summary>Запуск действия в контексте команды активного документа.</summary>
        private void Run(string busy, Action<Document> action)
        {
            // The action runs in the active document's command context, so it can prompt for
            // points and change the database. IsBusy is cleared in finally whatever the outcome.
            // User errors and cancellations only go to Status; other exceptions also print the
            // full exception text to the command line.
            var doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            IsBusy = true;
            SetStatus(busy);
            App.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                try
                {
                    // Фокус — на чертёж, чтобы запросы шли в его командную строку.
                    try { Utils.SetFocusToDwgView(); } catch (Exception) { /* не заметно */ }
                    action(doc);
                }
                catch (UserException ex)
                {
                    SetStatus(ex.Message, error: true);
                }
                catch (OperationCanceledException)
                {
                    SetStatus("Отменено");
                }
                catch (Exception ex)
                {
                    SetStatus("Ошибка: " + ex.Message, error: true);
                    doc.Editor.WriteMessage("\nВодопропускные трубы — ошибка:\n" + ex);
                }
                finally
                {
                    IsBusy = false;
                }
                await Task.CompletedTask;
            }, null);
        }

        // ---------------------------------------------------------------- command handlers

        private void NewCulvert()
        {
            // The new culvert is only added to the list; nothing is written to the drawing here.
            var s = CreateDefault();
            Culverts.Add(s);
            Current = s;
            SetStatus("Новая труба — задайте параметры и нажмите «Построить»");
        }

        private void DeleteCulvert()
        {
            // The selection is captured before the dialog, so the command acts on this culvert
            // even if Current changes meanwhile.
            var culvert = Current;
            if (MessageBox.Show($"Удалить трубу «{culvert.Name}» вместе с её чертежом?", "Водопропускные трубы",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Run("Удаление...", doc =>
            {
                // Passing true removes the saved parameters as well, so the culvert is dropped
                // from the list. The selection then moves to the first remaining culvert or to a
                // new default.
                CulvertService.Delete(doc, culvert, removeParametersBlock: true);
                Culverts.Remove(culvert);
                Current = Culverts.FirstOrDefault() ?? CreateDefault();
                if (!Culverts.Contains(Current))
                    Culverts.Add(Current);
                SetStatus("Труба удалена");
            });
        }

        private void EraseDrawing()
        {
            var culvert = Current;
            Run("Очистка...", doc =>
            {
                // Passing false keeps the parameters, so the culvert stays in the list and can be
                // built again.
                CulvertService.Delete(doc, culvert, removeParametersBlock: false);
                SetStatus("Чертёж трубы удалён, параметры сохранены");
            });
        }

        /// <summary>
        /// Запрашивает точку вставки чертежа и записывает её в параметры трубы
        /// в мировых координатах.
        /// </summary>
        private static void PickInsertion(Document doc, CulvertSettings s)
        {
            var res = doc.Editor.GetPoint(new PromptPointOptions("\nУкажите точку вставки чертежа (лоток под осью дороги на разрезе): "));
            // Any status other than OK, including Esc, becomes OperationCanceledException, which
            // Run reports as cancelled.
            if (res.Status != PromptStatus.OK)
                throw new OperationCanceledException();
            // The picked point is in the current UCS. Transforming it stores world coordinates, so
            // the stored point does not depend on which UCS is active.
            Point3d insertion = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            s.InsertX = insertion.X;
            s.InsertY = insertion.Y;
        }

        private void Build()
        {
            var culvert = Current;
            // Recalculating first makes Error reflect the current settings. Invalid input shows a
            // message box, and nothing enters the command context.
            Recalculate();
            if (Error != null)
            {
                ShowInputError();
                return;
            }
            Run("Построение чертежа...", doc =>
            {
                // Only the first build asks for an insertion point; later builds reuse InsertX and
                // InsertY.
                if (!culvert.HasDrawing)
                    PickInsertion(doc, culvert);
                var design = CulvertService.Build(doc, culvert);
                if (!Culverts.Contains(culvert))
                    Culverts.Add(culvert);
                Warnings.Clear();
                foreach (var w in design.Warnings)
                    Warnings.Add(w);
                // Warnings from the build replace those of the last calculation, and any warning
                // makes the status an error status.
                SetStatus(design.Warnings.Count > 0
                    ? $"Построено с предупреждениями: {design.Warnings.Count}"
                    : "Чертёж трубы построен", error: design.Warnings.Count > 0);
            });
        }

        private void Move()
        {
            var culvert = Current;
            Recalculate();
            if (Error != null)
            {
                ShowInputError();
                return;
            }
            Run("Укажите новое место чертежа...", doc =>
            {
                // Move always asks for a new point, writes it to the settings, and then builds
                // with it.
                PickInsertion(doc, culvert);
                CulvertService.Build(doc, culvert);
                SetStatus("Чертёж перенесён");
            });
        }
    }
}
