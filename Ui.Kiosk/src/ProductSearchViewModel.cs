/*
 * Drives the kiosk's product search screen by matching typed text against a cached product list
 * and building a WPF panel with one button per match. Text arrives from the on-screen keyboard as
 * a KeyboardWindowMessage. KeyboardMessage writes it by reflection into ProductSearchTextEntry,
 * whose setter runs EnterSearch. Pressing a result button sends the bound product to
 * SelectProduct, which adds it to the shopping activity. Cart changes briefly show an "added"
 * banner driven by a one-second timer. ViewLoaded and ViewUnloaded must alternate, because they
 * add and remove the same messenger registrations and event handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DataModel;
using DataModel.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Language;
using Service.Middleware;
using Service.Session;
using Service.ShoppingCart;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Ui.Kiosk
{
    public class ProductSearchViewModel : ObservableObject
    {
        #region Public Properties

        public ICommand SelectProductCommand { get; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        public ICommand ReturnWelcome { get; private set; }
        public ICommand ClearSearchEntry { get; private set; }

        private StackPanel productButton;
        public StackPanel ProductButton
        {
            get { return productButton; }
            set
            {
                productButton = value;
                OnPropertyChanged("ProductButton");
            }
        }

        private string productSearchTextEntry;
        public string ProductSearchTextEntry
        {
            get { return productSearchTextEntry; }
            set
            {
                // Only a real change stores the text, notifies and reruns the search, so assigning
                // the same text again does not rebuild the result buttons.
                if (value != productSearchTextEntry)
                {
                    productSearchTextEntry = value;
                    OnPropertyChanged("ProductSearchTextEntry");
                    EnterSearch();

                }
            }
        }
        private string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                OnPropertyChanged("CancelText");
            }
        }

        private string startTypingText;
        public string StartTypingText
        {
            get { return startTypingText; }
            set
            {
                startTypingText = value;
                OnPropertyChanged("StartTypingText");
            }
        }

        private string indexOfResults;
        public string IndexOfResults
        {
            get { return indexOfResults; }
            set
            {
                indexOfResults = value;
                OnPropertyChanged("IndexOfResults");
            }
        }

        private string productName;
        public string ProductName
        {
            get { return productName; }
            set
            {
                productName = value;
                OnPropertyChanged("ProductName");
            }
        }
        private string productPrice;
        public string ProductPrice
        {
            get { return productPrice; }
            set
            {
                productPrice = value;
                OnPropertyChanged("ProductPrice");
            }
        }

        private string clearText;
        public string ClearText
        {
            get { return clearText; }
            set
            {
                clearText = value;
                OnPropertyChanged("ClearText");
            }
        }

        private string closeText;
        public string CloseText
        {
            get { return closeText; }
            set
            {
                closeText = value;
                OnPropertyChanged("CloseText");
            }
        }
        private string productHeaderText;
        public string ProductHeaderText
        {
            get { return productHeaderText; }
            set
            {
                productHeaderText = value;
                OnPropertyChanged("ProductHeaderText");
            }
        }
        private string productAddedText;
        public string ProductAddedText
        {
            get { return productAddedText; }
            set
            {
                productAddedText = value;
                OnPropertyChanged("ProductAddedText");
            }
        }

        #endregion


        #region Private Fields
        /// <summary>
        /// Holds the last search's matches, which EnterSearch rebuilds on each qualifying change
        /// and ViewUnloaded clears.
        /// </summary>
        private List<Product> filteredItems;
        public List<Product> FilteredItems
        {
            get { return filteredItems; }
            set
            {
                filteredItems = value;
                OnPropertyChanged("FilteredItems");
            }
        }

        private StackPanel searchResults;
        public StackPanel SearchResults
        {
            get { return searchResults; }
            set
            {
                searchResults = value;
                OnPropertyChanged("SearchResults");
            }
        }

        private Visibility productAddedGridVisibility;
        public Visibility ProductAddedGridVisibility
        {
            get { return productAddedGridVisibility; }
            set
            {
                productAddedGridVisibility = value;
                OnPropertyChanged("ProductAddedGridVisibility");
            }
        }

        private Grid productAddedGrid;
        private Grid ProductAddedGrid
        {
            get { return productAddedGrid; }
            set
            {
                productAddedGrid = value;
                OnPropertyChanged("ProductAddedGrid");
            }
        }

        private readonly ISessionService sessionService;
        private readonly IMiddlewareService middlewareService;
        private IShoppingActivity shoppingActivity;
        private readonly ILanguageService languageService;
        private readonly IEquipmentRepository equipmentRepository;
        private string SelectedTextBox = string.Empty;
        private string SelectedTextBoxText = string.Empty;

        private readonly IConfigurationService configuration;
        private readonly IShoppingCartService shoppingCartService;

        /// <summary>
        /// The list every search filters; InitProducts refills it from the repository at
        /// construction and on each middleware product update.
        /// </summary>
        private List<Product> products;

        /// <summary>
        /// Public instance properties are cached once so TextBoxNameUpdate can match keyboard
        /// target names without reflecting on every message.
        /// </summary>
        private PropertyInfo[] propertyInfos;
        private bool isAgeRestrictionOn;

        /// <summary>
        /// Countdown in timer ticks for the "product added" banner; with a 1000 ms interval a value
        /// of 1 hides the banner after about one second.
        /// </summary>
        private int TimerForAddedItem = 0;
        private Timer timer;
        #endregion

        #region Constructor(s)

        public ProductSearchViewModel(
            ISessionService sessionService,
            IEquipmentRepository equipmentRepository,
            IMiddlewareService middlewareService,
            ILanguageService languageService,
            IConfigurationService configuration,
            IShoppingCartService shoppingCartService
            )
        {
            this.sessionService = sessionService;
            this.middlewareService = middlewareService;
            this.languageService = languageService;
            this.equipmentRepository = equipmentRepository;
            this.configuration = configuration;
            this.shoppingCartService = shoppingCartService;

            // Collections and the results panel exist before any search, so EnterSearch and
            // ViewUnloaded can clear them without null checks.
            products = new List<Product>();
            FilteredItems = new List<Product>();
            SearchResults = new StackPanel();
            SelectProductCommand = new RelayCommand<Product>(SelectProduct);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            ReturnWelcome = new RelayCommand(Exit);
            ClearSearchEntry = new RelayCommand(ClearEntry);
            propertyInfos = typeof(ProductSearchViewModel).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            isAgeRestrictionOn = configuration.GetValue(SettingNames.AGERESTRICTION_PIN_OVERRIDE, true);
            InitProducts();

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets the search text to empty and subscribes to messages and service events for this
        /// visit. A second Register for the same recipient and message type throws in
        /// WeakReferenceMessenger, so ViewUnloaded must run before the view loads again.
        /// </summary>
        private void ViewLoaded()
        {
            ProductSearchTextEntry = String.Empty;

            // Keyboard input reaches this view model only through this registration, and
            // KeyboardMessage turns it into search text.
            WeakReferenceMessenger.Default.Register<KeyboardWindowMessage>(
                this,  // the recipient ViewModel
                (r, m) =>
                {
                    // when we receive one of the
                    // weakly messages, call the KeyboardMessage method 
                    KeyboardMessage(m);
                }
            );
            WeakReferenceMessenger.Default.Register<ChangeLanguageMessage>(
                this,  // the recipient ViewModel
                (r, m) =>
                {
                    UpdateText(m);
                }
            );
            // Tells the shared keyboard which property its input belongs to; KeyboardMessage later
            // resolves the name "ProductSearchTextEntry" back to that property by reflection.
            var keyboardViewModel = App.Current.Services.GetService<KeyboardViewModel>();
            keyboardViewModel.KeyboardWindowMessageForOpeningKeyboard = new KeyboardWindowMessage();
            keyboardViewModel.KeyboardWindowMessageForOpeningKeyboard.InputScope = "Default";
            keyboardViewModel.KeyboardWindowMessageForOpeningKeyboard.TextBoxName = "ProductSearchTextEntry";
            keyboardViewModel.KeyboardWindowMessageForOpeningKeyboard.MakeInitialCapital = true;

            // Handlers are added here and removed in ViewUnloaded; an unbalanced pair would run
            // each handler once per extra subscription.
            middlewareService.ProductUpdate += MiddlewareService_ProductUpdate;
            shoppingCartService.ShoppingCart.CollectionChanged += ShoppingCart_CollectionChanged;

            // The banner starts hidden on every visit, even if a timer from an earlier add had not
            // yet collapsed it.
            ProductAddedGridVisibility = Visibility.Hidden;
            GetText();
            App.Current.Services.GetService<WelcomeMessageViewModel>().ShoppingCartItems();
        }

        /// <summary>
        /// Undoes every registration and subscription made in ViewLoaded, then empties the matches
        /// and buttons so the next visit starts with no results.
        /// </summary>
        private void ViewUnloaded()
        {
            //deregister all the messengers
            WeakReferenceMessenger.Default.Unregister<KeyboardWindowMessage>(this);
            WeakReferenceMessenger.Default.Unregister<ChangeLanguageMessage>(this);
            shoppingCartService.ShoppingCart.CollectionChanged -= ShoppingCart_CollectionChanged;
            middlewareService.ProductUpdate -= MiddlewareService_ProductUpdate;

            FilteredItems.Clear();
            SearchResults.Children.Clear();
        }


        /// <summary>
        /// Reacts to any change in the cart collection by recomputing the total quantity across all
        /// sale items.
        /// </summary>
        private void ShoppingCart_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The body runs on the UI thread, so bound properties and the panel's children are
            // touched there whichever thread raised the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                //upon change of shopping cart display a grid to show what product was added with a count
                var saleItems = shoppingCartService.GetShoppingCart().ToSaleItems();

                // Example: sale items with quantities 2 and 1 give 3, which shows the banner; an
                // emptied cart gives 0 and clears the results instead.
                var productQuantity = 0;
                foreach (SaleItem product in saleItems)
                {
                    productQuantity += product.Quantity;
                }

                // Otherwise the cart holds nothing, so the matches and result buttons are cleared.
                if (productQuantity > 0)
                {
                    ProductAddedGridVisibility = Visibility.Visible;

                    // Any running timer is stopped and disposed so that a quick second add
                    // restarts the countdown rather than leaving two timers ticking.
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    timer = new Timer(1000);
                    timer.Elapsed += Tick;
                    TimerForAddedItem = 1;
                    timer.Enabled = true;

                    // The cast requires the injected cart service to be a ShoppingCartService; any
                    // other implementation throws InvalidCastException here.
                    var name = ((ShoppingCartService)shoppingCartService).ProductName;
                    // The localized "PRODUCT_ADDED" template gets the product name as argument 0,
                    // and the whole text is upper-cased.
                    ProductAddedText = string.Format(languageService.GetValue("PRODUCT_ADDED"), name).ToUpper();

                }
                else { FilteredItems.Clear(); SearchResults.Children.Clear(); };
            });
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so only the hiding step is sent to the
        /// dispatcher. The banner is collapsed and takes no layout space, where ViewLoaded's Hidden
        /// keeps its space.
        /// </summary>
        void Tick(object source, ElapsedEventArgs e)
        {

            TimerForAddedItem--;

            if (TimerForAddedItem == 0)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProductAddedGridVisibility = Visibility.Collapsed;
                    timer.Stop();
                });
            }
        }

        private void UpdateText(ChangeLanguageMessage msg)
        {
            GetText();
        }

        /// <summary>
        /// Pushes the localized header to the welcome section with the cart hidden, then reloads
        /// every button and label text; a ChangeLanguageMessage reruns it so the screen follows a
        /// language switch.
        /// </summary>
        private void GetText()
        {
            WeakReferenceMessenger.Default.Send(new WelcomeSectionMessage
            {
                HeaderOnTheTop = languageService.GetValue("PRODUCT_SEARCH_BELOW"),
                HeaderOnTheBottom = "",
                CartVisibility = Visibility.Hidden
            });

            //buttons
            CancelText = languageService.GetValue("CANCEL");
            ClearText = languageService.GetValue("CLEAR");

            ProductHeaderText = languageService.GetValue("SEARCH");
            StartTypingText = languageService.GetValue("START_TYPING");
            CloseText = languageService.GetValue("CLOSE_TEXT");
        }

        /// <summary>
        /// Leaves the search by showing the hot buttons again and switching the main content to
        /// ShoppingCartControl.
        /// </summary>
        private void Exit()
        {
            WeakReferenceMessenger.Default.Send(new HotButtonsVisible
            {
                Visible = true,
                Notification = "HotButtonsVisible"
            });
            WeakReferenceMessenger.Default.Send(new SwitchCurrentContentViewMessage
            {
                UserControlType = typeof(ShoppingCartControl),
                Notification = "SwitchCurrentViewContent"
            });
        }

        private void MiddlewareService_ProductUpdate(object sender, EventArgs e)
        {
            InitProducts();
        }

        /// <summary>
        /// Replaces the cached list with a fresh copy of the repository's products, so later
        /// searches use the updated catalogue.
        /// </summary>
        private void InitProducts()
        {
            products.Clear();
            products = new List<Product>(equipmentRepository.GetProducts());
        }

        /// <summary>
        /// Appends one button per product to the existing SearchResults panel and returns that same
        /// panel; callers clear its children first, or old buttons would remain.
        /// </summary>
        private StackPanel SearchResultsToButtons(List<Product> filteredItems)
        {

            foreach (var item in filteredItems)
            {

                Button btn = new Button
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    Style = Application.Current.FindResource("DefaultButton") as Style
                };
                // The path-only binding resolves against the inherited DataContext, so the button
                // invokes SelectProductCommand once the panel sits in this view model's view.
                btn.SetBinding(Button.CommandProperty, new Binding("SelectProductCommand"));
                // Each button carries its own product as the command parameter, which
                // RelayCommand<Product> passes to SelectProduct.
                btn.SetBinding(Button.CommandParameterProperty, new Binding { Source = item });
                btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                btn.VerticalContentAlignment = VerticalAlignment.Stretch;

                Grid grid = new Grid();
                grid.Margin = new Thickness(0, 5, 0, 5);
                ColumnDefinition colDef1 = new ColumnDefinition();
                // The name column is 5* and the price column keeps the default 1*, so the name
                // gets five sixths of the width.
                colDef1.Width = new GridLength(5, GridUnitType.Star);
                grid.ColumnDefinitions.Add(colDef1);

                //label
                TextBlock label = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = item.Name,
                    Style = Application.Current.FindResource("ProductSearchTextBlock") as Style
                };


                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
                ColumnDefinition colDef2 = new ColumnDefinition();

                grid.ColumnDefinitions.Add(colDef2);

                //add price
                TextBlock price = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = item.Price.ToString("c"),
                    Style = Application.Current.FindResource("ProductSearchTextBlock") as Style
                };

                // The price was formatted with "c", the current culture's currency format.
                Grid.SetColumn(price, 1);
                grid.Children.Add(price);
                btn.Content = grid;

                SearchResults.Children.Add(btn);
            }
            return SearchResults;
        }

        /// <summary>
        /// Searches only from two characters on; an empty or one-character entry just removes the
        /// buttons.
        /// </summary>
        private void EnterSearch()
        {
            if (ProductSearchTextEntry.Length > 1)
            {
                SearchResults.Children.Clear();
                // Matching is a case-insensitive substring test, so "co" matches both "Coffee" and
                // "Hot Cocoa".
                FilteredItems = products.Where(x => x.Name.ToLower().Contains(ProductSearchTextEntry.ToLower())).ToList<Product>();
                SearchResults = SearchResultsToButtons(FilteredItems);
            }
            else
            {
                SearchResults.Children.Clear();
            }
        }

        /// <summary>
        /// Handles keyboard messages by normalizing the target name and, while the keyboard is
        /// open, copying the keyboard's full entry into that property.
        /// </summary>
        private void KeyboardMessage(KeyboardWindowMessage m)
        {
            SelectedTextBox = m.TextBoxName;

            // The name must match a public property of this class after TextBoxNameUpdate fixes
            // its case, or no property is found for the reflection step.
            TextBoxNameUpdate();

            if (m.isKeyboardOpen)
            {
                SelectedTextBoxText = m.AllUserEntry;
                //we use this to know what text box we need to use and set the value to it since our current 
                //ProductSearchViewModel differs from what we want, but we know SelectedTextBox is a propety in this
                //view so we can get that info programmatically
                var tempPropertyInfo = typeof(ProductSearchViewModel).GetProperty(SelectedTextBox);
                // The value is written to the instance resolved from the service container; for
                // ProductSearchTextEntry this runs its setter and thus the search.
                tempPropertyInfo.SetValue(App.Current.Services.GetService<ProductSearchViewModel>(), SelectedTextBoxText);
            }
        }

        /// <summary>
        /// Does nothing when the entry is already empty. Otherwise it clears the text and resets
        /// the keyboard's state.
        /// </summary>
        private void ClearEntry()
        {
            if (ProductSearchTextEntry.Length > 0)
            {
                // Through the setter this also runs EnterSearch, which removes all result buttons
                // because the length is 0.
                ProductSearchTextEntry = String.Empty;
                // The reset message reaches every registered recipient, including this view model,
                // whose KeyboardMessage sets the already-empty text and so changes nothing.
                WeakReferenceMessenger.Default.Send(new KeyboardWindowMessage
                {
                    AllUserEntry = String.Empty,
                    InputScope = "Default",
                    TextBoxName = "ProductSearchTextEntry",
                    LetterEntry = String.Empty,
                    EntryLength = 0,
                    CurrentIndex = 0,
                    NextIndex = 0,
                    isKeyboardOpen = true
                });
                App.Current.Services.GetService<KeyboardViewModel>().UserEntry = String.Empty;
            }
        }

        /// <summary>
        /// Replaces SelectedTextBox with the exact casing of a public property whose name matches
        /// ignoring case; an unmatched name is left as it was.
        /// </summary>
        private void TextBoxNameUpdate()
        {
            foreach (PropertyInfo propInfo in propertyInfos)
            {

                if (SelectedTextBox.ToUpper() == propInfo.Name.ToUpper())
                {

                    SelectedTextBox = propInfo.Name;
                }

            }
        }
        /// <summary>
        /// Adds the chosen product to the session's shopping activity; any resulting change to the
        /// cart collection reaches ShoppingCart_CollectionChanged.
        /// </summary>
        private void SelectProduct(Product product)
        {
            shoppingActivity = sessionService.GetActivity<IShoppingActivity>(true);
            shoppingActivity.AddItem(product, null);
        }
        #endregion
    }
}
