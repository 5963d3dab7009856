/*
 * Translates the launcher's own interface text, using the English text itself as the lookup key.
 * Lang selects a dictionary from Tables, and T returns the matching entry, or the English text
 * unchanged when there is none. F formats the translated pattern with its arguments. Apply walks a
 * logical tree once and rewrites static labels in place, while code that sets text later must pass
 * it through T or F. Because lookups compare whole strings, an English literal in code must match
 * its table key exactly, including the ellipsis, the check mark and trailing spaces.
 */
namespace NfsmwLauncher;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

/// <summary>
/// Launcher localisation. The sticky choice is launcher.json → Language.
/// The launcher only translates its own text; the game's language is left to the game.
/// </summary>
public static class L
{
    /// <summary>
    /// Code is the value that Lang, Tables and DefaultLang compare against. Flag holds its own
    /// code, which can differ from Code, as "gb" beside "en" shows.
    /// </summary>
    public sealed record Language(string Code, string Name, string Flag);

    /// <summary>The languages the launcher can show.</summary>
    public static readonly Language[] Languages =
    {
        new("tr", "Türkçe", "tr"),
        new("en", "English", "gb"),
    };

    /// <summary>
    /// "en" is the source language, so T and Apply do no work when it is set. Any value is
    /// accepted. A code that has no entry in Tables also yields English text, because the table
    /// lookup in T fails and the key itself is returned.
    /// </summary>
    public static string Lang { get; set; } = "en";

    /// <summary>The language the OS is set to, when we are actually translated into it.</summary>
    public static string DefaultLang
    {
        // Reads the OS setting each time it is called and stores nothing. Whether to use it or a
        // saved choice is decided elsewhere.
        get
        {
            // TwoLetterISOLanguageName drops the region, so both tr-TR and a bare tr UI culture
            // give "tr".
            string sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // A Turkish UI gives "tr", which is listed, so the result is "tr". A German UI gives
            // "de", which is not listed, so the result falls back to "en". The check is against
            // Languages, not Tables, so a listed language with no table would still be returned
            // and would show English text.
            return Languages.Any(l => l.Code == sys) ? sys : "en";
        }
    }

    /// <summary>Returns the translation, or the English itself when there is none.</summary>
    public static string T(string en)
        => Lang != "en" && Tables.TryGetValue(Lang, out var t) && t.TryGetValue(en, out var v) ? v : en;

    /// <summary>
    /// The pattern is translated first and filled afterwards, so every placeholder must survive in
    /// the translation. With Lang "tr", F("Downloading… {0}%", 42) looks up "İndiriliyor… %{0}" and
    /// returns "İndiriliyor… %42". A translation that refers to an index beyond the arguments
    /// passed would make string.Format throw a FormatException.
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(T(en), args);

    /// <summary>
    /// Walk the visual tree once and translate the static labels. Dynamic text goes
    /// through T() at the point where it is set.
    /// </summary>
    public static void Apply(DependencyObject root)
    {
        // The labels already hold the English keys, so English needs no pass. The return comes
        // before the recursion, so nothing in the tree is visited. A second call in Turkish leaves
        // the text as it is, because each translated string either is not a key or, like "Online"
        // and "Normal", maps to itself.
        if (Lang == "en") return;
        // A node matches at most one case. A node that matches neither, such as a panel, is left
        // unchanged, but its children are still visited below.
        switch (root)
        {
            // Only a TextBlock whose text is one plain run is translated. Several inlines, or a
            // single hyperlink or other formatted element, are left alone, because assigning Text
            // would replace them with one plain run. Empty text is skipped, as it has no table entry.
            case TextBlock tb when !string.IsNullOrEmpty(tb.Text) && tb.Inlines.Count <= 1 && tb.Inlines.FirstInline is Run:
                // Assigning Text replaces the single run with a new plain run that holds the
                // translation. For example, "Sign in" becomes "Giriş yap". Text that has no entry
                // is written back unchanged.
                tb.Text = T(tb.Text);
                break;
            // Only Content that is a string is translated, as on a button labelled "PLAY", which
            // becomes "OYNA". When Content is an element, this case does not match, and that
            // element is reached through the logical children below.
            case ContentControl { Content: string s } cc:
                cc.Content = T(s);
                break;
        }
        // GetChildren can return non-element objects, such as a string Content, so only
        // DependencyObjects are followed. The walk follows the logical tree, so text created
        // inside control templates is not reached. The recursion goes as deep as the tree does.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d) Apply(d);
    }

    // ---- tables --------------------------------------------------------------

    private static readonly Dictionary<string, string> Tr = new()
    {
        // tabs and chrome
        ["Online"] = "Online", ["Display"] = "Ekran", ["Graphics"] = "Grafik",
        ["Sound"] = "Ses", ["Controls"] = "Kontroller", ["Files"] = "Dosyalar",
        ["PLAY"] = "OYNA",

        // Online tab
        ["Sign in with your SYRELIO.Online account to race online. Your username is your name in the game."]
            = "Online yarışmak için SYRELIO.Online hesabınla giriş yap. Kullanıcı adın oyundaki adın olur.",
        ["Username"] = "Kullanıcı adı",
        ["Password"] = "Şifre",
        ["Remember me (sign in automatically next time)"] = "Beni hatırla (sonraki açılışta otomatik giriş)",
        ["Sign in"] = "Giriş yap",
        ["Create account"] = "Hesap oluştur",
        ["Forgot password?"] = "Şifremi unuttum",
        ["Not signed in: the game starts offline (SYRELIO.Online is not available)."]
            = "Giriş yapılmadı: oyun çevrimdışı açılır (SYRELIO.Online kullanılamaz).",
        ["Signed in as"] = "Giriş yapılan hesap",
        ["Connect SYRELIO.Online services"] = "SYRELIO.Online servislerine bağlan",
        ["Off: the game starts offline, even when you are signed in."]
            = "Kapalıyken oyun, giriş yapmış olsan bile çevrimdışı açılır.",
        ["My account"] = "Hesabım",
        ["Sign out"] = "Çıkış yap",
        ["Racing online"] = "Online yarış",
        ["In the main menu pick Xbox LIVE. Create a room or join one from the list; the race starts when the host is ready."]
            = "Ana menüde Xbox LIVE'ı seç. Oda kur ya da listeden bir odaya katıl; oda sahibi hazır olunca yarış başlar.",
        ["Ranked races count for your rating and the leaderboard on nobkonline.com."]
            = "Dereceli yarışlar puanına ve nobkonline.com'daki sıralamaya işler.",
        ["Your name in the race is your SYRELIO.Online username."]
            = "Yarıştaki adın SYRELIO.Online kullanıcı adındır.",
        ["F1 in the game: SYRELIO.Friends. See your friends, invite them to your room, accept invites. Controller: hold Back."]
            = "Oyunda F1: SYRELIO.Friends. Arkadaşlarını gör, odana davet et, davetleri kabul et. Kolda: Back'i basılı tut.",
        ["The game's own settings are on F2 while you are online."]
            = "Online iken oyunun kendi ayarları F2'de.",
        ["Country: {0}"] = "Ülke: {0}",
        ["Enter your username and password."] = "Kullanıcı adını ve şifreni gir.",
        ["Signing in…"] = "Giriş yapılıyor…",
        ["✓ Signed in. Press PLAY and pick Xbox LIVE in the game's main menu."]
            = "✓ Giriş yapıldı. OYNA'ya bas, oyunun ana menüsünde Xbox LIVE'ı seç.",
        ["Signed out. The game will start offline."] = "Çıkış yapıldı. Oyun çevrimdışı açılacak.",
        ["Connecting to SYRELIO.Online…"] = "SYRELIO.Online'a bağlanılıyor…",
        ["Start the game offline instead?"] = "Oyunu çevrimdışı başlatayım mı?",
        ["Could not reach the SYRELIO.Online server. Check your internet connection."]
            = "SYRELIO.Online sunucusuna ulaşılamadı. İnternet bağlantını kontrol et.",
        ["The server sent an unexpected answer."] = "Sunucudan beklenmeyen bir cevap geldi.",
        ["Sign-in failed (HTTP {0})."] = "Giriş yapılamadı (HTTP {0}).",

        // Display tab
        ["Resolution"] = "Çözünürlük", ["Auto"] = "Otomatik",
        ["your screen"] = "ekranına göre",
        ["The 3D picture is drawn at this size (the Xbox 360 drew 720p). Higher is sharper and costs FPS. Auto picks from your screen."]
            = "3B görüntü bu boyutta çizilir (Xbox 360 720p çiziyordu). Yükseldikçe keskinleşir ama FPS düşer. Otomatik, ekranına göre seçer.",
        ["Fullscreen (borderless, uses your desktop resolution)"] = "Tam ekran (kenarlıksız, masaüstü çözünürlüğü)",
        ["Window size"] = "Pencere boyutu",
        ["Frame rate"] = "FPS",
        ["The game runs at 60 or 30 FPS and keeps its speed. Auto drops to 30 only when your PC can't hold 60."]
            = "Oyun 60 ya da 30 FPS çalışır, hızı değişmez. Otomatik, bilgisayarın 60'ı tutamazsa 30'a iner.",
        ["V-Sync (no tearing)"] = "V-Sync (görüntü yırtılmaz)",
        ["Aspect ratio"] = "En boy oranı",
        ["Fill the screen (wider view on ultrawide)"] = "Ekranı doldur (geniş ekranda daha geniş görüş)",
        ["16:9 (bars on other screens)"] = "16:9 (diğer ekranlarda siyah bant)",
        ["Brightness"] = "Parlaklık",
        ["0 (original)"] = "0 (orijinal)",
        ["Texture filtering"] = "Doku filtreleme",
        ["Keeps roads and walls sharp at a distance. Almost free on modern GPUs."]
            = "Yollar ve duvarlar uzaktan da net görünür. Yeni ekran kartlarında neredeyse bedava.",
        ["Auto (recommended)"] = "Otomatik (önerilen)",
        ["Off"] = "Kapalı",
        ["Original (as on the Xbox 360)"] = "Orijinal (Xbox 360'taki gibi)",
        ["Upscaling"] = "Büyütme",
        ["How the picture is enlarged to the window. FSR 1 helps when the window is much bigger than the resolution above."]
            = "Görüntünün pencereye nasıl büyütüleceği. Pencere, yukarıdaki çözünürlükten çok büyükse FSR 1 işe yarar.",
        ["Bicubic (sharp)"] = "Bikübik (keskin)", ["Bilinear (soft)"] = "Bilineer (yumuşak)",
        ["Sharpening"] = "Keskinleştirme",
        ["Low"] = "Düşük", ["Normal"] = "Normal", ["High"] = "Yüksek", ["Maximum"] = "En yüksek",
        ["Anti-aliasing (smooth edges)"] = "Kenar yumuşatma",
        ["Mipmaps (no shimmering in the distance)"] = "Mipmap (uzakta titreme olmaz)",
        ["Xbox 360 display gamma (the console's picture)"] = "Xbox 360 ekran gamması (konsoldaki görüntü)",
        ["Asynchronous shaders (no stutter while shaders compile)"] = "Asenkron gölgelendirici (derlenirken takılma olmaz)",
        ["Performance overlay (FPS in a corner)"] = "Performans göstergesi (köşede FPS)",

        // Sound tab
        ["Volume"] = "Ses seviyesi", ["Mute"] = "Sesi kapat",
        ["Mute when the game window is in the background"] = "Oyun penceresi arka plandayken sesi kapat",

        // Controls tab
        ["Controller vibration"] = "Kol titreşimi",
        ["Stick deadzone"] = "Analog ölü bölgesi",
        ["Raise it if the car steers by itself."] = "Araba kendi kendine dönüyorsa yükselt.",
        ["Small (4%)"] = "Küçük (%4)", ["Normal (8%)"] = "Normal (%8)", ["Medium (12%)"] = "Orta (%12)",
        ["Large (18%)"] = "Büyük (%18)", ["Very large (25%)"] = "Çok büyük (%25)",
        ["Keyboard"] = "Klavye",
        // The actions, in game terms.
        ["Gas (RT)"] = "Gaz (RT)",
        ["Brake / reverse (LT)"] = "Fren / geri (LT)",
        ["Steer left"] = "Sola dön", ["Steer right"] = "Sağa dön",
        ["Left stick up (menus)"] = "Sol analog yukarı (menüler)",
        ["Left stick down (menus)"] = "Sol analog aşağı (menüler)",
        ["D-pad up"] = "Yön tuşu yukarı", ["D-pad down"] = "Yön tuşu aşağı",
        ["D-pad left"] = "Yön tuşu sol", ["D-pad right"] = "Yön tuşu sağ",
        ["Start / pause"] = "Start / duraklat",
        ["Back"] = "Back",
        ["Right stick up"] = "Sağ analog yukarı", ["Right stick down"] = "Sağ analog aşağı",
        ["Right stick left"] = "Sağ analog sol", ["Right stick right"] = "Sağ analog sağ",
        ["Left stick click"] = "Sol analog basma",
        ["Right stick click"] = "Sağ analog basma",
        ["Reset to defaults"] = "Varsayılana dön",
        ["Press a key. Esc cancels, Delete clears."] = "Bir tuşa bas. Esc iptal eder, Delete siler.",
        ["press a key…"] = "tuşa bas…",
        ["{0} can't be bound. Try another key."] = "{0} atanamaz. Başka bir tuş dene.",

        // Files tab
        ["Game files"] = "Oyun dosyaları",
        ["✓ Installed in the data folder."] = "✓ data klasörüne kurulu.",
        ["Not installed yet: press PLAY and the game asks for your copy."]
            = "Henüz kurulmadı: OYNA'ya bas, oyun senin kopyanı ister.",
        ["The first start installs the game from your own Xbox 360 copy (disc image or folder) into the data folder."]
            = "İlk açılışta oyun, kendi Xbox 360 kopyandan (disk imajı ya da klasör) data klasörüne kurulur.",
        ["Open game folder"] = "Oyun klasörünü aç",
        ["Open logs"] = "Logları aç",
        ["Add to Steam"] = "Steam'e ekle",
        ["Adds the game to your Steam library with artwork. Works on Steam Deck too."]
            = "Oyunu kapak görselleriyle Steam kütüphanene ekler. Steam Deck'te de çalışır.",

        // Steam shortcut
        ["Game content is not included. Use your own copy of the game."]
            = "Oyun içeriği dahil değildir. Kendi oyun kopyanı kullan.",
        ["Steam is not installed (or was never started on this PC)."]
            = "Steam kurulu değil (ya da bu PC'de hiç açılmamış).",
        ["Steam has to be closed to add the game. Close Steam now? It will be restarted afterwards."]
            = "Oyunu eklemek için Steam'in kapanması gerekiyor. Şimdi kapatılsın mı? Sonra yeniden açılacak.",
        ["Closing Steam…"] = "Steam kapatılıyor…",
        ["Steam did not close. Exit it from the tray icon and try again."]
            = "Steam kapanmadı. Sistem tepsisinden çıkıp tekrar dene.",
        ["No Steam account found. Log in to Steam once, then try again."]
            = "Steam hesabı bulunamadı. Steam'e bir kez giriş yapıp tekrar dene.",
        ["✓ Added to Steam. Hold Shift while starting from Steam to open this launcher."]
            = "✓ Steam'e eklendi. Steam'den açarken Shift'e basılı tutarsan bu launcher açılır.",
        ["Could not add to Steam: "] = "Steam'e eklenemedi: ",

        // Report a problem
        ["Report a problem"] = "Sorun bildir",
        ["Send log"] = "Log gönder",
        ["Write what happened (when, which race, opponent), then send. The latest game log goes to the SYRELIO.Online team."]
            = "Ne olduğunu yaz (ne zaman, hangi yarış, rakip), sonra gönder. Oyunun son kayıt dosyası SYRELIO.Online ekibine gider.",
        ["Detailed network log (turn on to report an online bug)"] = "Ayrıntılı ağ kaydı (online bir hatayı bildirmek için aç)",
        ["Writes every network packet to the log. Leave it off for normal play."]
            = "Her ağ paketini kayda yazar. Normal oyunda kapalı kalsın.",
        ["Sign in on the Online tab first."] = "Önce Online sekmesinden giriş yap.",
        ["No log yet: start the game once."] = "Henüz kayıt yok: oyunu bir kez başlat.",
        ["Sending…"] = "Gönderiliyor…",
        ["✓ Sent. Thank you!"] = "✓ Gönderildi. Teşekkürler!",
        ["Could not send the log: "] = "Log gönderilemedi: ",

        // Footer
        ["Ready"] = "Hazır",
        ["Ready (the first start installs the game)"] = "Hazır (ilk açılışta oyun kurulur)",
        ["SpeedBreaker.exe is missing. Put the launcher in the game folder."]
            = "SpeedBreaker.exe yok. Launcher'ı oyun klasörüne koy.",
        ["Could not start the game:"] = "Oyun başlatılamadı:",

        // Self-update
        ["New launcher version: v{0}"] = "Yeni launcher sürümü: v{0}",
        ["Update now"] = "Şimdi güncelle",
        ["Download"] = "İndir",
        ["Later"] = "Sonra",
        ["Downloading… {0}%"] = "İndiriliyor… %{0}",
        ["Installing the update. The launcher will open again in a moment."]
            = "Güncelleme kuruluyor. Launcher birazdan yeniden açılacak.",
        ["The update could not be downloaded:"] = "Güncelleme indirilemedi:",
        ["The downloaded file is damaged (checksum mismatch). Try again later."]
            = "İndirilen dosya bozuk (sağlama tutmadı). Daha sonra tekrar dene.",
    };

    /// <summary>
    /// Keyed by the same codes as Lang. English needs no entry, because T returns the key itself.
    /// Tr is declared above this field because static initializers run in textual order; if this
    /// field came first, it would store a null reference for "tr". A new language needs a
    /// dictionary here and an entry in Languages.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["tr"] = Tr,
    };
}
