/*
 * Backs a dialog for managing named presets, each holding a name, WW and WL strings and an
 * optional F1–F12 shortcut key. The constructor takes the caller's preset collection, drops its
 * first and last entries, cuts names at their last "(", and subscribes to the dialog list's
 * KeyDown. Selecting a row assigns GWwwlModel, whose setter fills the name box, the key selector
 * and the button states. Add, Edit and Delete check input through CheckNull and IfTheKeyInUsing,
 * persist through the repository, then update WWWLSettings and re-sort it by numeric Id. Pressing
 * F1–F12 or Delete in the list sets or clears the selected entry's key and saves it at once, and
 * the WW and WL text boxes clamp their values when they lose focus.
 */
using DRARONIAControlLib.DRARONIAMessageBox.Views;
using Melvevan.WS.Model;
using LocalizationHelper;
using Melvevan.WS.Model.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ViewerControlLayout
{
    public class WWWLViewModel : BindableObject
    {
        IDefaultWindowRepository _windowRepository;
        /// <summary>
        /// Set by the constructor and shared by every instance. Close and the list's KeyDown
        /// subscription both go through it, so a later construction redirects them to the newer
        /// dialog.
        /// </summary>
        public static PresetWWWL gPresetWWandWL;
        public static WWWLSettings gWWandWLSettings;
        public static WWWLViewModel gWWandWlViewModel;
        PresetWWWL gPresetWWandWl;
        #region Property

        public int MinWw = 1;
        public int MaxWw = 4096;
        public int MinWl = -8192;
        public int MaxWl = 8192;
        /// <summary>
        /// Starts as the placeholder entry, so the setter's rules (an Id of "-1" disables Modify
        /// and Delete) hold from the first selection on.
        /// </summary>
        WWWLModel gWwwlModel = WWWLModel.NullWindow;
        /// <summary>
        /// The setter dereferences value at once, so assigning null throws here. It pushes the
        /// entry's name and key into the editable fields, which Add and Edit read back in place of
        /// the entry's own values.
        /// </summary>
        public WWWLModel GWwwlModel
        {
            get
            {
                return gWwwlModel;
            }
            set
            {
                gWwwlModel = value;
                this.RaisePropertyChanged("GWwwlModel");
                WWWLName = value.Name;
                // CheckKey turns the stored key text into a Key and maps anything outside F1–F12
                // to Key.None, so an empty key shows as "None" in the selector.
                SelectKey = CheckKey(value.ShortcutKey);
                // "-1" is the Id that Add gives a new, unsaved model, and such an entry has no
                // stored record for Modify or Delete to act on.
                if (value.Id == "-1")
                {
                    IsModifyBtnEnabled = false;
                    IsDeleteBtnEnabled = false;
                }
                else
                {
                    IsModifyBtnEnabled = true;
                    IsDeleteBtnEnabled = true;
                }
            }
        }
        private string wWWLName;
        public string WWWLName
        {
            get
            {
                return this.wWWLName;
            }
            set
            {
                this.wWWLName = value;
                this.RaisePropertyChanged("WWWLName");
            }
        }

        bool _isModifyBtnEnabled = false;
        public bool IsModifyBtnEnabled
        {
            get
            {
                return _isModifyBtnEnabled;
            }
            set
            {
                _isModifyBtnEnabled = value;
                this.RaisePropertyChanged("IsModifyBtnEnabled");
            }
        }
        bool _isDeleteBtnEnabled = false;
        public bool IsDeleteBtnEnabled
        {
            get
            {
                return _isDeleteBtnEnabled;
            }
            set
            {
                _isDeleteBtnEnabled = value;
                this.RaisePropertyChanged("IsDeleteBtnEnabled");
            }
        }
       /// <summary>
       /// The selector offers only None and F1–F12, which matches the keys ListView_KeyDown and
       /// CheckKey accept.
       /// </summary>
       ObservableCollection<Key> shortcutKeyList = new ObservableCollection<Key>() { Key.None, Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12 };
        public ObservableCollection<Key> ShortcutKeyList { get { return shortcutKeyList; } private set { shortcutKeyList = value; } }
       Key selectKey = Key.None;
        public Key SelectKey
        {
            get
            {
                return selectKey;
            }
            set
            {
                selectKey = value;
                this.RaisePropertyChanged("SelectKey");
            }
        }
        private ObservableCollection<WWWLModel> wWWLSettings;
        public ObservableCollection<WWWLModel> WWWLSettings
        {
            get
            {
                // Created lazily on first read, so the getter returns a collection rather than
                // null even before the constructor assigns one.
                return this.wWWLSettings ?? (this.wWWLSettings = new ObservableCollection<WWWLModel>());
            }
            set
            {
                this.wWWLSettings = value;
            }
        }
        #endregion
        #region constructor
        /// <summary>
        /// The collection is stored by reference rather than copied, so the removals and renames
        /// below also change the caller's collection.
        /// </summary>
        public WWWLViewModel(PresetWWWL pPresetWWandWL, ObservableCollection<WWWLModel> pWwwlModels, PresetWWWL pPresetWWandWl,IDefaultWindowRepository repo)
        {
            _windowRepository = repo;
            gPresetWWandWl = pPresetWWandWl;
            gPresetWWandWL = pPresetWWandWL;
            this.WWWLSettings = pWwwlModels;
            // The collection must hold at least two entries. With fewer, RemoveAt throws out of
            // the constructor.
            this.WWWLSettings.RemoveAt(0);
            this.WWWLSettings.RemoveAt(this.WWWLSettings.Count - 1);
            foreach (var item in this.WWWLSettings)
            {
                // The name is cut at its last "(", and the space before it stays. For example
                // "Lung (F1)" becomes "Lung ", which is why the duplicate checks compare trimmed
                // names.
                if (item.Name.Contains("("))
                {
                    item.Name = item.Name.Substring(0, item.Name.LastIndexOf("("));
                }
            }
            // The handler is never removed here, so it stays attached for as long as the list
            // exists.
            gPresetWWandWL.ListView.KeyDown += ListView_KeyDown;
        }
        #endregion
        #region Command
        protected DelegateCommand<object> selectionChangeCommand;
        public DelegateCommand<object> SelectionChangeCommand
        {
            get
            {
                return this.selectionChangeCommand ?? (this.selectionChangeCommand = new DelegateCommand<object>(ExecuteSelectionChangeCommand, CanExecuteSelectionChangeCommand));
            }
        }
        private bool CanExecuteSelectionChangeCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// Passes the selected row through the GWwwlModel setter. If obj is not a WWWLModel, the
        /// cast gives null and the setter throws.
        /// </summary>
        private void ExecuteSelectionChangeCommand(object obj)
        {
              if (obj != null)
                {
                    GWwwlModel = obj as WWWLModel;
                }
        }
        protected DelegateCommand<object> addCommand;
        public DelegateCommand<object> AddCommand
        {
            get
            {
                return this.addCommand ?? (this.addCommand = new DelegateCommand<object>(ExecuteAddCommand, CanExecuteAddCommand));
            }
        }
        private bool CanExecuteAddCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// CheckNull runs first, then the key check, then the name check. Each failure shows a
        /// message and returns without saving, so the collection stays unchanged.
        /// </summary>
        private void ExecuteAddCommand(object obj)
        {
            CustomMessageBox customMess = new CustomMessageBox();
            try
            {
                if (CheckNull())
                    return;
                // WW and WL come from the selected entry, while the name and key come from the
                // edited fields, so a new preset copies the values of whatever row is selected.
                WWWLModel model = new WWWLModel { Id = "-1", Name = WWWLName.Trim(), WW = GWwwlModel.WW, WL = GWwwlModel.WL, ShortcutKey=SelectKey.ToString()};
                // Key.None is stored as an empty string. Only a real F-key is checked against the
                // keys in use, so any number of presets can have no key.
                if (SelectKey == Key.None)
                    model.ShortcutKey = "";
                else if (IfTheKeyInUsing(model.ShortcutKey))
                {
                    customMess.ShowMessageBox(Application.Current.MainWindow, string.Format(TranslationManager.Instance.TranslationProvider.Translate("ShortKeyInUsing").ToString(), model.ShortcutKey), "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                foreach (WWWLModel item in WWWLSettings)
                {
                    if (model.Name.Trim().Equals(item.Name.Trim()))
                    {
                        customMess.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("NameCannotRepeatedKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Trims the stored name of the clashing entry before returning. The entry
                        // changes in memory only and is not saved.
                        item.Name = item.Name.Trim();
                        return;
                    }
                }
                // The repository's returned model is the one added, not model, so any Id it
                // assigns is what the sort below orders by.
                WWWLModel newModel = _windowRepository.SaveWindow(model);
                WWWLSettings.Add(newModel);
                // Each Id must parse as an integer. Otherwise Convert throws and the catch shows
                // the failure message with the list already extended.
                List<WWWLModel> sortedSettings = WWWLSettings.OrderBy(x => Convert.ToInt32(x.Id)).ToList();
                // Copies the sorted order back slot by slot instead of replacing the collection,
                // so bindings to WWWLSettings keep the same object. The count is the same on both
                // sides.
                for (int i = 0; i < WWWLSettings.Count; i++)
                {
                    WWWLSettings[i] = sortedSettings[i];
                }
                GWwwlModel = WWWLModel.NullWindow;
                customMess.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("AddedSuccessfullyKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
                customMess.ShowMessageBox(Application.Current.MainWindow, "添加失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected DelegateCommand<object> editCommand;
        public DelegateCommand<object> EditCommand
        {
            get
            {
                return this.editCommand ?? (this.editCommand = new DelegateCommand<object>(ExecuteEditCommand, CanExecuteEditCommand));
            }
        }
        private bool CanExecuteEditCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// Keeps the selected entry's Id, so the repository updates the existing record. The
        /// current entry is swapped for a fresh model rather than edited in place.
        /// </summary>
        private void ExecuteEditCommand(object obj)
        {
            CustomMessageBox customMess = new CustomMessageBox();
            try
            {
                if (CheckNull())
                    return;
                WWWLModel model = new WWWLModel { Id = GWwwlModel.Id, Name = WWWLName.Trim(), WW = GWwwlModel.WW, WL = GWwwlModel.WL, ShortcutKey = SelectKey.ToString()};
                if (SelectKey == Key.None)
                    model.ShortcutKey = "";
                else if (IfTheKeyInUsing(model.ShortcutKey))
                {
                    // The key may already be in use only by this entry. For example, editing a
                    // preset that already holds F5 with F5 still selected passes, while picking F6
                    // that another preset holds is refused.
                    if (SelectKey.ToString() != GWwwlModel.ShortcutKey)
                    {
                        customMess.ShowMessageBox(Application.Current.MainWindow, string.Format(TranslationManager.Instance.TranslationProvider.Translate("ShortKeyInUsing").ToString(), model.ShortcutKey), "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
                // As in Add, a name that another preset already has is refused.
                if (WWWLSettings.Any(item => item.Id != model.Id && item.Name.Trim().Equals(model.Name)))
                {
                    customMess.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("NameCannotRepeatedKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                 // Saving happens before the list changes. If Remove or the sort throws afterward,
                 // the stored record is already updated.
                 _windowRepository.SaveWindow(model);
                // Removes the entry that GWwwlModel refers to. The new model then goes at the end
                // until the sort below puts it back in Id order.
                WWWLSettings.Remove(GWwwlModel);
                WWWLSettings.Add(model);
                List<WWWLModel> sortedSettings = WWWLSettings.OrderBy(x => Convert.ToInt32(x.Id)).ToList();
                for (int i = 0; i < WWWLSettings.Count; i++)
                {
                    WWWLSettings[i] = sortedSettings[i];
                }
                customMess.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("SaveSuccessKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                GWwwlModel = WWWLModel.NullWindow;
            }
            catch (Exception ex)
            {
                GWwwlModel = WWWLModel.NullWindow;
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
                customMess.ShowMessageBox(Application.Current.MainWindow, "修改失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected DelegateCommand<object> deleteCommand;
        public DelegateCommand<object> DeleteCommand
        {
            get
            {
                return this.deleteCommand ?? (this.deleteCommand = new DelegateCommand<object>(ExecuteDeleteCommand, CanExecuteDeleteCommand));
            }
        }
        private bool CanExecuteDeleteCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// Only an entry with a real Id can be deleted, and only after the user answers Yes. The
        /// placeholder "-1" returns silently.
        /// </summary>
        private void ExecuteDeleteCommand(object obj)
        {
            try
            {
                if (GWwwlModel != null && GWwwlModel.Id != null)
                {
                    if (gWwwlModel.Id == "-1")
                        return;
                    CustomMessageBox customMess = new CustomMessageBox();
                    MessageBoxResult answer = customMess.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("RealDelKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("QuestionKey").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes)
                    {
                         // The stored record is deleted before the list entry is looked up. If no
                         // entry has that Id, [0] throws, the catch reports a failure, and the
                         // record is already gone.
                         _windowRepository.DeleteWindow(GWwwlModel.Id);
                        WWWLModel itemToDelete = this.WWWLSettings.Where(setting => setting.Id == GWwwlModel.Id).ToList()[0];
                        this.WWWLSettings.Remove(itemToDelete);
                        // Resetting to the placeholder disables Modify and Delete through the
                        // setter.
                        GWwwlModel = WWWLModel.NullWindow;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
                CustomMessageBox customMess = new CustomMessageBox();
                customMess.ShowMessageBox(Application.Current.MainWindow, "删除失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        protected DelegateCommand<object> closeCommand;
        public DelegateCommand<object> CloseCommand
        {
            get
            {
                return this.closeCommand ?? (this.closeCommand = new DelegateCommand<object>(ExecuteCloseCommand, CanExecuteCloseCommand));
            }
        }
        private bool CanExecuteCloseCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// Closes the shared dialog only when the command gets no parameter. Any non-null parameter
        /// leaves it open.
        /// </summary>
        private void ExecuteCloseCommand(object obj)
        {
            if (obj == null)
            {
                gPresetWWandWL.Close();
            }
        }
        /// <summary>
        /// Returns true when the operation should stop: a blank name, a blank WW or WL on the
        /// selected entry, or any exception while checking. Each check shows its own warning before
        /// returning.
        /// </summary>
        private bool CheckNull()
        {
            CustomMessageBox customMessageBox = new CustomMessageBox();
            try
            {
                // IsNullOrWhiteSpace already covers null and empty, so the first test adds
                // nothing. A name of only spaces is refused.
                if (string.IsNullOrEmpty(WWWLName) || string.IsNullOrWhiteSpace(WWWLName))
                {
                    customMessageBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("NameNoNullKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }
                if (string.IsNullOrEmpty(GWwwlModel.WW) || string.IsNullOrWhiteSpace(GWwwlModel.WW))
                {
                    customMessageBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("InputWWKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }
                if (string.IsNullOrEmpty(GWwwlModel.WL) || string.IsNullOrWhiteSpace(GWwwlModel.WL))
                {
                    customMessageBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("InputWLKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
                return true;
            }
        }
        private DelegateCommand<object> lostFocusCommand;
        public DelegateCommand<object> TextLostFocusCommand
        {
            get
            {
                return this.lostFocusCommand ?? (this.lostFocusCommand = new DelegateCommand<object>(ExecuteTextLostFocusCommand, CanExecuteTextLostFocusCommand));
            }
        }
        private bool CanExecuteTextLostFocusCommand(object arg)
        {
            return true;
        }
        /// <summary>
        /// Normalizes a text box by its Name only. Other boxes are left alone, and a non-TextBox
        /// parameter throws on textBox.Name, which the catch logs.
        /// </summary>
        private void ExecuteTextLostFocusCommand(object obj)
        {
            try
            {
                TextBox textBox = obj as TextBox;
                if (textBox.Name.Equals("TextBoxWw"))
                {
                    if (!string.IsNullOrEmpty(textBox.Text))
                    {
                        // int.TryParse rejects text that overflows int, so "99999999999" is reset
                        // to "1" rather than clamped.
                        if (!int.TryParse(textBox.Text, out _))
                        {
                            textBox.Text = "1";
                            return;
                        }
                        // TryParse allows leading and trailing whitespace, so " 12" passes above
                        // and is reset to "1" here.
                        if (!textBox.Text.Contains(' '))
                        {
                            // Clamps WW to 1..4096. For example "5000" becomes "4096" and "0"
                            // becomes "1". WW text is not rewritten otherwise, so "007" stays as
                            // typed.
                            if (Convert.ToInt32(textBox.Text) > 4096)
                            {
                                textBox.Text = "4096";
                            }
                            if (Convert.ToInt32(textBox.Text) < 1)
                            {
                                textBox.Text = "1";
                            }
                        }
                        else
                        {
                            textBox.Text = "1";
                        }
                    }
                    else
                        textBox.Text = "1";
                }
                if (textBox.Name.Equals("TextBoxWl"))
                {
                    if (!string.IsNullOrEmpty(textBox.Text))
                    {
                        // Unlike WW, there is no return here. The text becomes "0" and passes
                        // through the checks below unchanged.
                        if (!int.TryParse(textBox.Text, out _))
                        {
                            textBox.Text = "0";
                        }
                        if (!textBox.Text.Contains(' '))
                        {
                            // Clamps WL to -8192..8192. For example "9000" becomes "8192" and
                            // "-9000" becomes "-8192".
                            if (Convert.ToInt32(textBox.Text) > 8192)
                            {
                                textBox.Text = "8192";
                            }
                            if (Convert.ToInt32(textBox.Text) < -8192)
                            {
                                textBox.Text = "-8192";
                            }
                            // Rewrites the text in canonical form after clamping. For example
                            // "+007" becomes "7".
                            textBox.Text = Convert.ToInt32(textBox.Text).ToString();
                        }
                        else
                        {
                            textBox.Text = "0";
                        }
                    }
                    else
                        textBox.Text = "0";
                }

            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
            }
        }
        /// <summary>
        /// Wired to the dialog list in the constructor. F1–F12 in the Key enumeration form one
        /// unbroken range, so a single range test selects them. Delete clears the selected entry's
        /// key.
        /// </summary>
        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (Convert.ToInt32(e.Key) >= (int)Key.F1 && Convert.ToInt32(e.Key) <= (int)Key.F12)
                {
                    SetOperateKey(e.Key);
                }
                else if (Convert.ToInt32(e.Key) == (int)Key.Delete)
                {
                    ClearOperateKey();
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
            }
        }
        /// <summary>
        /// The key is saved to the store straight away, with no Modify step. If the key is already
        /// in use, including by the selected entry itself, it is refused with a message.
        /// </summary>
        private void SetOperateKey(Key pKey)
        {
            CustomMessageBox customMsgBox = new CustomMessageBox();
            try
            {
                if (GWwwlModel == null)
                    return;
                if (IfTheKeyInUsing(pKey.ToString()))
                {
                    customMsgBox.ShowMessageBox(Application.Current.MainWindow, string.Format(TranslationManager.Instance.TranslationProvider.Translate("ShortKeyInUsing").ToString(), pKey), "信息", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // SetKeyDown looks the entry up by Id. If none matches, for example the "-1"
                // placeholder, nothing is saved, yet SelectKey below still shows the key.
                SetKeyDown(GWwwlModel.Id, pKey.ToString());
                SelectKey = pKey;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
            }
        }
        /// <summary>
        /// 检查当前按键是否被使用
        /// </summary>
        private bool IfTheKeyInUsing(string pKey)
        {
            // Compares the stored key text with the key name, such as "F5". Add and Edit call this
            // only for a real F-key, so the empty string used for "no key" is never tested.
            WWWLModel wWWLModel = WWWLSettings.FirstOrDefault(s => s.ShortcutKey == pKey);
            if (wWWLModel != null)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// 设置操作键
        /// </summary>
        /// <param name="pKey">需要设置的健</param>
        private void SetKeyDown(string id, string pKey)
        {
            // Changes the list entry in place and saves it. The list order and its other entries
            // stay as they are.
            WWWLModel wWWLModel = WWWLSettings.FirstOrDefault(s => s.Id == id);
            if (wWWLModel != null)
            {
                wWWLModel.ShortcutKey = pKey;
                _windowRepository.SaveWindow(wWWLModel);
            }
        }
        /// <summary>
        /// There is no null check and no confirmation. A null GWwwlModel throws, and
        /// ListView_KeyDown's catch logs it.
        /// </summary>
        private void ClearOperateKey()
        {
            ClearKeyDown(GWwwlModel.Id);
            SelectKey = Key.None;
        }
        private void ClearKeyDown(string id)
        {
            // When no entry has the Id, nothing is cleared or saved.
            WWWLModel wWWLModel = WWWLSettings.FirstOrDefault(s => s.Id == id);
            if (wWWLModel != null)
            {
                wWWLModel.ShortcutKey = "";
                _windowRepository.SaveWindow(wWWLModel);
            }
        }
        /// <summary>
        /// Turns key text back into a Key by trying each F-key name in turn. For example "F3"
        /// matches on the third pass, while "", null or "Delete" match nothing and give Key.None.
        /// </summary>
        private Key CheckKey(string str)
        {
            Key key = Key.None;
            // Enum.Parse on the numeric string rebuilds each Key value in the F1–F12 range, and
            // its ToString gives the name compared with str.
            for (int i = (int)Key.F1; i <= (int)Key.F12; i++)
            {
                if (((Key)Enum.Parse(typeof(Key), i.ToString())).ToString() == str)
                {
                    key = (Key)Enum.Parse(typeof(Key), i.ToString());
                    break;
                }
            }
            return key;
        }
        #endregion
    }
}
