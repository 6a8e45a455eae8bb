/*
 * A WPF user control that shows one editor per catalog crop, filters and sorts them into a card
 * list, and writes price and on/off changes to the profile store as they happen. LoadProfile must
 * run first: it stores the profile, builds the editors and hooks their change events. The loading
 * flag stops those events from saving while values are set in code. A price edit marks its crop id
 * as pending and saves that one rule, while a toggle rewrites the Enabled flag of every rule.
 * ResolvePending lets a host deal with unsaved edits before leaving, and price boxes are regrouped
 * by thousands as the user types.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValviNor.HarvestOriginal.Services;
namespace ValviNor.HarvestOriginal.UI;
public partial class CropWorkspace : UserControl {
 /// <summary>
 /// Setting Text inside Price_TextChanged raises TextChanged again, and this flag makes that nested
 /// call return at once.
 /// </summary>
 private bool formattingPrice;
 private void Price_TextChanged(object sender,TextChangedEventArgs e){
  if(formattingPrice || sender is not TextBox box || box.Text.Length==0) return;
  var raw=box.Text;
  // Any character other than digits and the three space kinds leaves the text untouched, so other
  // input is left for the editor's own validation.
  if(raw.Any(c=>!char.IsAsciiDigit(c)&&c!=' '&&c!='\u00A0'&&c!='\u202F')) return;
  var digits=new string(raw.Where(char.IsAsciiDigit).ToArray()); if(digits.Length==0) return;
  // The caret is stored as the count of digits to its left, because inserted grouping spaces
  // change character indexes.
  int digitsBefore=raw.Take(box.CaretIndex).Count(char.IsAsciiDigit);
  var normalized=digits.TrimStart('0'); if(normalized.Length==0) normalized="0";
  // Stripped leading zeros are taken off that count: for "007" with the caret at the end, digits
  // is 3, normalized is "7" and digitsBefore becomes 3-2=1.
  digitsBefore=Math.Max(0,digitsBefore-(digits.Length-normalized.Length));
  // A space goes before each digit (except the first) whose count of remaining digits is a
  // multiple of three, so "1234567" becomes "1 234 567".
  var formatted=string.Concat(normalized.Select((c,i)=>i>0&&(normalized.Length-i)%3==0?" "+c:c.ToString()));
  if(formatted==raw) return;
  int digitsSeen=0,caret=0;
  // Moves along the new text until that many digits have been passed: with digitsBefore 4 in "1
  // 234 567", the caret lands at index 5, after the 4.
  for(;caret<formatted.Length&&digitsSeen<digitsBefore;caret++) if(char.IsAsciiDigit(formatted[caret])) digitsSeen++;
  formattingPrice=true;
  try{
   // SetCurrentValue keeps any binding on Text in place instead of replacing it with a local
   // value.
   box.SetCurrentValue(TextBox.TextProperty,formatted);
   box.CaretIndex=caret;
  }
  finally{
   formattingPrice=false;
  }
 }
 private void Price_LostKeyboardFocus(object sender,System.Windows.Input.KeyboardFocusChangedEventArgs e){
  if(sender is not TextBox box) return;
  // An empty box is set to "0" before the value is pushed to the bound source.
  if(string.IsNullOrWhiteSpace(box.Text))box.SetCurrentValue(TextBox.TextProperty,"0");
  box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
 }
 private void Price_KeyDown(object sender,System.Windows.Input.KeyEventArgs e){
  if(e.Key!=System.Windows.Input.Key.Tab||sender is not TextBox box) return;
  if(string.IsNullOrWhiteSpace(box.Text))box.SetCurrentValue(TextBox.TextProperty,"0");
  box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
  // Reading back from the source makes the box show the value as the binding returns it. Marking
  // Tab handled stops the default focus move.
  box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
  e.Handled=true;
 }
 /// <summary>
 /// Defaults to 4 columns. Grid_SizeChanged later sets 1 or 2.
 /// </summary>
 public static readonly DependencyProperty ColumnsProperty=DependencyProperty.Register(nameof(Columns),typeof(int),typeof(CropWorkspace),new PropertyMetadata(4));
 public int Columns { get => (int)GetValue(ColumnsProperty); set=>SetValue(ColumnsProperty,value); }
 public bool IsDirty { get; private set; }
 public event Action<string>? Saved;
 private bool loading;
 private ProfileStore? store;
 private InventorySnapshot? inventory;
 /// <summary>
 /// Ids of crops whose price edits are not yet stored. SaveEditor keeps IsDirty true while any
 /// remain.
 /// </summary>
 private readonly HashSet<string> pending=new();
 private readonly List<CropEditor> editors=new();
 public CropWorkspace(){InitializeComponent();}
 public void LoadProfile(ProfileStore profiles){
  // loading is raised before the editors are built so their Changed and EnabledChanged handlers
  // ignore events raised during setup. The finally block clears it.
  store=profiles; loading=true;
  try{
   editors.Clear(); pending.Clear();
   var settings=store.Active.Settings;
   foreach(var definition in CropCatalog.All){
    var editor=new CropEditor(definition,settings.Crops.GetValueOrDefault(definition.Id)??new CropRule());
    // Stock is null when no inventory snapshot exists, and 0 when the snapshot has no entry for
    // this crop.
    editor.SetStock(inventory is null?null:inventory.Crops.FirstOrDefault(c=>c.Id==definition.Id)?.Quantity??0L);
    editor.Changed+=()=>{
    if(loading)return;
     pending.Add(editor.Definition.Id);
     SaveEditor(editor);
     CountLabel.Text=$"КУЛЬТУРЫ / {editors.Count}     Активны: {editors.Count(e=>e.Enabled)}";
     // With the enabled-only filter on, Refresh is queued on the dispatcher instead of being run
     // inside the editor's event.
     if(OnlyEnabled.IsChecked==true) Dispatcher.BeginInvoke((Action)Refresh);
    };
    editor.EnabledChanged+=()=>{
      if(loading)return;
      SaveEnabledRules();
      if(OnlyEnabled.IsChecked==true) Dispatcher.BeginInvoke((Action)Refresh);
      else CountLabel.Text=$"КУЛЬТУРЫ / {editors.Count}     Активны: {editors.Count(e=>e.Enabled)}";
    };
    editors.Add(editor);
   }
   // A read-only store disables the whole control.
   IsEnabled=!store.IsReadOnly; IsDirty=false;
   Info.Text=store.Warning??"Цены сохраняются автоматически после ввода.";
   Refresh();
  } finally {loading=false;}
 }
 public bool ResolvePending(){
  // Clearing focus fires LostKeyboardFocus on the active price box, which commits its text before
  // IsDirty is checked.
  CommitFocus(); if(!IsDirty) return true;
  var dialog=new ConfirmationWindow("Несохранённые изменения",store?.Active.Name??"Цены урожая","Некоторые изменения цен не сохранены. Исправьте ошибки или выберите, что сделать с изменениями перед выходом.","Сохранить"){Owner=Window.GetWindow(this)}; dialog.AllowDiscard();
  // Confirming runs Apply and returns its result. Otherwise, only an explicit discard clears
  // IsDirty and allows leaving.
  if(dialog.ShowDialog()==true) return Apply(); if(!dialog.DiscardRequested) return false; IsDirty=false; return true;
 }
 private void SaveEditor(CropEditor editor){
  IsDirty=true;
  // An editor with an error writes nothing and leaves its id pending.
  if(editor.HasError){Info.Text=editor.Error;return;}
  if(store is null)return;
  try{
   var id=editor.Definition.Id; var rule=editor.ToRule();
   // Writes only when no stored rule exists or its buy price, sale price or Enabled differs.
   // Otherwise it just clears the pending mark.
   if(!store.Active.Settings.Crops.TryGetValue(id,out var current)||current.BuyPrice!=rule.BuyPrice||current.SalePrice!=rule.SalePrice||current.Enabled!=rule.Enabled){
    store.UpdateSettings(s=>s.Crops[id]=rule);Saved?.Invoke("Цены сохранены: "+editor.Name);
   }
   pending.Remove(id);IsDirty=pending.Count>0;
   // Shows the first error still present in any editor, or else the success text.
   Info.Text=editors.FirstOrDefault(e=>e.HasError)?.Error??"Цены сохранены автоматически.";
  }catch(Exception x) when(x is IOException or System.UnauthorizedAccessException or ArgumentException or InvalidOperationException){Info.Text="Ошибка сохранения: "+x.Message;}
 }
 public void SyncSaleThreshold(string cropId,decimal value){
  var editor=editors.SingleOrDefault(item=>item.Definition.Id==cropId);
  if(editor is null)return;
  // Suppresses the Changed handler, so setting SaleText here triggers no save.
  loading=true;
  try{editor.SaleText=PriceMath.FormatCurrency(value);}finally{loading=false;}
  Info.Text=IsDirty?"Порог сохранён. Проверьте ошибки в остальных полях.":"Минимальная цена продажи сохранена из аналитики.";
  Refresh();
 }
 public void SetInventory(InventorySnapshot? snapshot){inventory=snapshot;foreach(var editor in editors)editor.SetStock(snapshot is null?null:snapshot.Crops.FirstOrDefault(c=>c.Id==editor.Definition.Id)?.Quantity??0L);Refresh();}
 private void CommitFocus(){FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this),this);Keyboard.ClearFocus();}
 private Dictionary<string,CropRule> Rules()=>editors.ToDictionary(e=>e.Definition.Id,e=>e.ToRule());
 private bool Apply(){
  if(store is null)return false;
  if(editors.Any(e=>e.HasError)){Info.Text="Исправьте ошибку в полях цены перед сохранением.";return false;}
  try{
   var rules=Rules();
   // The whole crop dictionary is replaced, so rules under ids with no editor are dropped from
   // settings.
   store.UpdateSettings(s=>s.Crops=rules);
   pending.Clear();IsDirty=false;
   Info.Text="Цены сохранены для персонажа.";
   Saved?.Invoke("Правила урожая сохранены: "+store.Active.Name);
   return true;
  }catch(Exception ex) when(ex is IOException or System.UnauthorizedAccessException or ArgumentException or InvalidOperationException){Info.Text="Ошибка сохранения: "+ex.Message;return false;}
 }
 private void Refresh(){
  if(!IsInitialized||Search is null||Cards is null)return;
  // Matches the trimmed search text as a substring, ignoring case under the current culture.
  var visible=editors.Where(e=>e.Name.Contains(Search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)&&(OnlyEnabled.IsChecked!=true||e.Enabled));
  // Crops in stock come first. Sort index 1 orders by ascending sale price, 2 by descending,
  // anything else by name.
  var sort=visible.OrderByDescending(e=>e.HasStock);
  var ordered=(Sort.SelectedIndex) switch{
   1=>sort.ThenBy(e=>e.ToRule().SalePrice).ThenBy(e=>e.Name),
   2=>sort.ThenByDescending(e=>e.ToRule().SalePrice).ThenBy(e=>e.Name),
   _=>sort.ThenBy(e=>e.Name)};
  var materialized=ordered.ToList();
  // Only reassign when content actually changed – reassigning the same content
  // triggers a full visual-tree rebuild on every filter keystroke (flickering).
  if(Cards.ItemsSource is not IEnumerable<CropEditor> current||!current.SequenceEqual(materialized))
   Cards.ItemsSource=materialized;
  CountLabel.Text=$"КУЛЬТУРЫ / {editors.Count}     Активны: {editors.Count(e=>e.Enabled)}     Показано: {materialized.Count}";
  EmptyLabel.Visibility=materialized.Count==0?Visibility.Visible:Visibility.Collapsed;
 }
 private void Filter_Changed(object sender,RoutedEventArgs e)
 {
    if (loading) return;
    Refresh();
 }
    /// <summary>
    /// A scroll width of 820 or more gives two columns, otherwise one.
    /// </summary>
    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e) => Columns = CropScroll.ActualWidth >= 820 ? 2 : 1;
 private void EnableAll_Click(object sender,RoutedEventArgs e)=>SetAll(true);
 private void DisableAll_Click(object sender,RoutedEventArgs e)=>SetAll(false);
 /// <summary>
 /// loading stops each editor's EnabledChanged from saving, so a single SaveEnabledRules call
 /// covers all of them.
 /// </summary>
 private void SetAll(bool value){ loading=true; foreach(var editor in editors) editor.Enabled=value; loading=false; SaveEnabledRules(); Refresh(); }
 private void SaveEnabledRules(){
  if(store is null)return;
  // Crops without a stored rule get a default one so their toggle is kept.
  try{store.UpdateSettings(settings=>{foreach(var editor in editors){if(!settings.Crops.TryGetValue(editor.Definition.Id,out var rule))settings.Crops[editor.Definition.Id]=rule=new CropRule();rule.Enabled=editor.Enabled;}});Info.Text=IsDirty?"Переключатели сохранены. Проверьте ошибки в ценах.":"Переключатели культур сохранены.";}
  catch(Exception ex) when(ex is IOException or System.UnauthorizedAccessException or ArgumentException or InvalidOperationException){
   // If saving fails, the toggles revert to the stored Enabled values, or true when no rule
   // exists. loading keeps the reverts from saving again.
   loading=true;try{foreach(var editor in editors)editor.Enabled=store.Active.Settings.Crops.GetValueOrDefault(editor.Definition.Id)?.Enabled??true;}finally{loading=false;}
   Info.Text="Не удалось сохранить переключатели: "+ex.Message;
  }
 }
}
