/*
 * Translates short English game interface text into Turkish using only built-in tables and regular
 * expressions. Input is normalized with TextUtils.NormalizeForCache and tried in order: a
 * whole-phrase table, then templated prompts, then a word-by-word pass. The templates cover key
 * prompts, fixed sentence shapes whose slots come from small case-inflected lookup tables, and
 * counters such as levels or timers. TranslateAsync allows the word-by-word pass only when enough
 * words are known. The static checks IsKnownWord, IsExactPhrase, IsKnownOcrLabel and
 * IsKnownTurkishWordForm reuse the same tables to judge whether text or a Turkish word fits the
 * dictionary. All state is static readonly tables and generated regexes that nothing here changes
 * after initialization, so calls need no setup and can come in any order.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PelreNix.Common;

namespace PelreNix.Core;

public sealed partial class GameLexiconTranslationEngine : ITranslationEngine
{
    /// <summary>
    /// Matches one key or button name as it appears in lower-case prompt text: a single letter or
    /// digit, named keyboard keys with optional left/right forms, F1 to F12, numpad digits, gamepad
    /// abbreviations and face buttons, d-pad directions and mouse buttons. It uses only
    /// non-capturing groups, so the regexes built from it keep their own group numbers. It is
    /// pasted into GameInputBindingPattern twice.
    /// </summary>
    private const string GameInputBaseKeyPattern =
        "(?:[a-z0-9]|space(?:\\s*bar)?|enter|return|escape|esc|tab|shift|left\\s+shift|right\\s+shift|" +
        "ctrl|control|left\\s+ctrl|right\\s+ctrl|alt|left\\s+alt|right\\s+alt|backspace|delete|insert|" +
        "home|end|page\\s+(?:up|down)|arrow\\s+(?:up|down|left|right)|up|down|left|right|" +
        "f(?:[1-9]|1[0-2])|num(?:pad)?\\s+[0-9]|lb|rb|lt|rt|ls|rs|start|select|options|" +
        "d\\s*pad\\s+(?:up|down|left|right)|(?:gamepad|button)\\s+[abxy]|" +
        "lmb|rmb|mmb|mouse\\s+[1-5]|left\\s+mouse(?:\\s+button)?|right\\s+mouse(?:\\s+button)?|" +
        "middle\\s+mouse(?:\\s+button)?)";

    /// <summary>
    /// Matches either one to three modifier words followed by a base key, or a base key alone. Each
    /// modifier is followed by '+' (spaces allowed around it) or by whitespace, so "ctrl + shift +
    /// s" and "ctrl shift s" both take the first branch. It must stay a compile-time constant
    /// because the GeneratedRegex attributes below concatenate it into their patterns. Being
    /// internal lets other code in the assembly reuse it.
    /// </summary>
    internal const string GameInputBindingPattern =
        "(?:(?:(?:ctrl|control|shift|alt|win|windows|cmd|command)(?:\\s*\\+\\s*|\\s+)){1,3}(?:" +
        GameInputBaseKeyPattern +
        ")|(?:" +
        GameInputBaseKeyPattern +
        "))";

    /// <summary>
    /// Whole-string phrase table mapping English text to finished Turkish. In the code shown it is
    /// read only to build NormalizedPhrases, so its own case-insensitive comparer does not affect
    /// lookups. A translation ending in '.', '!' or '…' keeps that ending unless the source brings
    /// its own end punctuation. Forms of a phrase with and without a number are separate keys;
    /// there is no prefix matching.
    /// </summary>
    private static readonly Dictionary<string, string> Phrases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Ben",
        ["settings"] = "Ayarlar",
        ["game"] = "Oyun",
        ["controls"] = "Kontroller",
        ["display"] = "Ekran",
        ["video"] = "Video",
        ["graphics"] = "Grafikler",
        ["display mode"] = "Görüntü modu",
        ["resolution"] = "Çözünürlük",
        ["anti-aliasing"] = "Kenar yumuşatma",
        ["dlss"] = "DLSS",
        ["quality"] = "Kalite",
        ["vsync"] = "Dikey eşitleme",
        ["off"] = "Kapalı",
        ["on"] = "Açık",
        ["max frame rate"] = "Maksimum kare hızı",
        ["frame generation"] = "Kare oluşturma",
        ["global illumination"] = "Küresel aydınlatma",
        ["reflection quality"] = "Yansıma kalitesi",
        ["ambient occlusion"] = "Ortam gölgelemesi",
        ["baked global illumination"] = "Önceden hesaplanmış küresel aydınlatma",
        ["animation quality"] = "Animasyon kalitesi",
        ["shadow quality"] = "Gölge kalitesi",
        ["language"] = "Dil",
        ["account"] = "Hesap",
        ["storage"] = "Depolama",
        ["high"] = "Yüksek",
        ["medium"] = "Orta",
        ["low"] = "Düşük",
        ["windowed"] = "Pencereli",
        ["fullscreen"] = "Tam ekran",
        ["borderless"] = "Kenarlıksız",
        ["the homeland's new"] = "Yurdun yeni",
        ["the homeland's new milestone"] = "Yurdun yeni dönüm noktası",
        ["milestone"] = "Dönüm noktası",
        ["upgrade rv to level"] = "RV'yi sonraki seviyeye yükselt",
        ["upgrade rv to level 12"] = "RV'yi 12. seviyeye yükselt",
        ["rv level up"] = "RV seviyesini yükselt",
        ["farmland level"] = "Tarım alanı seviyesi",
        ["use plant growth tonic"] = "Bitki büyüme toniğini kullan",
        ["show details"] = "Ayrıntıları göster",
        ["heating up"] = "Isınıyor…",
        ["growing"] = "Büyüyor",
        ["cultivating"] = "Ekiliyor",
        ["owned"] = "Sahip olunan",
        ["aniimo management"] = "Aniimo Yönetimi",
        ["aniilog"] = "Aniimo Günlüğü",
        ["elite training"] = "Elit Eğitimi",
        ["institute guide"] = "Enstitü Rehberi",
        ["holo battle sim"] = "Holo Savaş Simülasyonu",
        ["operation egg heist"] = "Operasyon: Yumurta Soygunu",
        ["companion handbook"] = "Yoldaş El Kitabı",
        ["friends"] = "Arkadaşlar",
        ["appearance"] = "Görünüm",
        ["courses"] = "Kurslar",
        ["album"] = "Albüm",
        ["survey"] = "Anket",
        ["events"] = "Etkinlikler",
        ["rules"] = "Kurallar",
        ["sound"] = "Ses",
        ["party"] = "Grup",
        ["inventory"] = "Envanter",
        ["heal"] = "İyileş",
        ["free"] = "Ücretsiz",
        ["log"] = "Kayıt",
        ["info"] = "Bilgi",
        ["night"] = "Gece",
        ["ancient sacred fragrance"] = "Antik Kutsal Koku",
        ["complete the required quests"] = "Gerekli görevleri tamamla",
        ["complete all required quests"] = "Gerekli tüm görevleri tamamla",
        ["the gate opens when all three ancient seals are restored"] = "Üç kadim mühür de onarıldığında kapı açılır.",
        ["the bridge is unsafe after dark"] = "Hava karardıktan sonra köprü güvenli değil.",
        ["quest updated find the hidden observatory"] = "Görev güncellendi: Gizli gözlemevini bul.",
        ["you need 5 more moonstones"] = "5 aytaşına daha ihtiyacın var.",
        ["dodge the next attack then strike while the enemy is stunned"] = "Sonraki saldırıdan kaç, ardından düşman sersemlemişken vur.",
        ["i thought we'd lost the trail but the tracks continue north"] = "İzi kaybettiğimizi sanmıştım ama izler kuzeye doğru devam ediyor.",
        ["storage is full return to camp and make room before collecting more resources"] = "Depo dolu. Daha fazla kaynak toplamadan önce kampa dönüp yer aç.",
        ["the captain's map doesn't show this passage"] = "Kaptanın haritasında bu geçit görünmüyor.",
        ["leave the ruins before the timer reaches 00:30"] = "Sayaç 00:30'a ulaşmadan harabelerden çık.",
        ["this item cannot be used here"] = "Bu eşya burada kullanılamaz.",
        ["something is moving beneath the ice"] = "Buzun altında bir şey hareket ediyor...",
        ["use a mana draught to restore your health"] = "Sağlığını yenilemek için mana iksiri kullan.",
        ["hold e to interact"] = "E tuşunu basılı tutarak etkileşime geç.",
        ["press to interact"] = "Etkileşime geçmek için bas.",
        ["hold to interact"] = "Etkileşim kurmak için basılı tut.",
        ["mira found a way through the whispering marsh"] = "Mira Fısıldayan Bataklık'tan geçmenin bir yolunu buldu.",
        ["aim dodge"] = "Nişan al ve kaçın",
        ["scheduled maintenance"] = "Planlı bakım",
        ["how to obtain"] = "Nasıl elde edilir",
        ["claimed"] = "Alındı",
        ["welcome to idleon claim your starter"] = "Idleon'a hoş geldin! Başlangıç ödülünü al",
        ["a bright start to guide the way"] = "Yolu aydınlatan parlak bir başlangıç",
        ["return to the ancient temple before sunset"] = "Gün batımından önce antik tapınağa dön",
        ["claim your starter rewards"] = "Başlangıç ödüllerini al",
        ["open the map"] = "Haritayı aç",
        ["show quest details"] = "Görev ayrıntılarını göster",
        ["track quest"] = "Görevi takip et",
        ["quest objective"] = "Görev hedefi",
        ["objective complete"] = "Hedef tamamlandı",
        ["press to continue"] = "Devam etmek için bas",
        ["loading game data"] = "Oyun verileri yükleniyor",
        ["connection lost"] = "Bağlantı kesildi",
        ["daily quest"] = "Günlük görev",
        ["weekly quest"] = "Haftalık görev",
        ["quest reward"] = "Görev ödülü",
        ["quest failed"] = "Görev başarısız",
        ["mission complete"] = "Görev tamamlandı",
        ["new objective"] = "Yeni hedef",
        ["kill all enemies"] = "Tüm düşmanları yen",
        ["collect the materials"] = "Malzemeleri topla",
        ["find the missing item"] = "Kayıp eşyayı bul",
        ["return to town"] = "Kasabaya dön",
        ["open inventory"] = "Envanteri aç",
        ["open settings"] = "Ayarları aç",
        ["save and exit"] = "Kaydet ve çık",
        ["purchase complete"] = "Satın alma tamamlandı",
        ["not enough coins"] = "Yeterli para yok",
        ["inventory is full"] = "Envanter dolu",
        ["item acquired"] = "Eşya alındı",
        ["rare drop"] = "Nadir ganimet",
        ["boss defeated"] = "Boss yenildi",
        ["wave complete"] = "Dalga tamamlandı",
        ["level up available"] = "Seviye atlamaya hazır",
        ["new skill unlocked"] = "Yeni yeteneğin kilidi açıldı",
        ["upgrade successful"] = "Yükseltme başarılı",
        ["fast travel"] = "Hızlı seyahat",
        ["collect rare loot"] = "Nadir ganimeti topla",
        ["open the inventory"] = "Envanteri aç",
        ["defeat the boss"] = "Boss'u yen",
        ["exchange"] = "Takas",
        ["in elite training chapter 2"] = "Seçkin Eğitim Bölüm 2'de",
        ["reach level 35"] = "35. seviyeye ulaş",
        ["advance to student iii"] = "Öğrenci III seviyesine yüksel",
        ["view elite training"] = "Seçkin Eğitimi görüntüle",
        ["busy guarding"] = "Nöbet tutuyor",
        ["abnormal status"] = "Anormal Durum",
        ["switch aniipod"] = "Aniipod'u değiştir",
        ["show cursor"] = "İmleci göster",
        ["lock on"] = "Hedefe kilitlen",
        ["tap to continue"] = "Devam etmek için dokun",
        ["press any key"] = "Herhangi bir tuşa bas",
        ["quest complete"] = "Görev tamamlandı",
        ["new quest"] = "Yeni görev",
        ["main quest"] = "Ana görev",
        ["side quest"] = "Yan görev",
        ["return to the quest area"] = "Görev bölgesine dön",
        ["talk to"] = "Konuş",
        ["go to"] = "Git",
        ["defeat enemies"] = "Düşmanları yen",
        ["collect rewards"] = "Ödülleri topla",
        ["level up"] = "Seviye atla",
        ["not enough energy"] = "Yeterli enerji yok",
        ["not enough items"] = "Yeterli eşya yok",
        ["inventory full"] = "Envanter dolu",
        ["connection failed"] = "Bağlantı kurulamadı",
        ["try again"] = "Tekrar dene",
        ["enter the game"] = "Oyuna gir",
        ["exit game"] = "Oyundan çık",
        ["daily rewards"] = "Günlük ödüller",
        ["quest helper"] = "Görev yardımcısı",
        ["slimes defeated"] = "Yenilen slime sayısı",
        ["time left"] = "Kalan süre",
        ["change server"] = "Sunucuyu değiştir",
        ["swap players"] = "Oyuncuları değiştir",
        ["gem shop"] = "Mücevher mağazası",
        ["afk info"] = "AFK bilgisi",
        ["patch notes"] = "Yama notları",
        ["no-hat kill"] = "Şapkasız katliam",
        ["partycaster"] = "Parti büyücüsü",
        ["buy stamp from shop"] = "Mağazadan pul satın al",
        ["outta the way slimes"] = "Çekilin slime'lar",
        ["slimes defeated 15 10"] = "Yenilen slime: 15 / 10",
        ["slimes defeated 10 10"] = "Yenilen slime: 10 / 10",
        ["claim all"] = "Tümünü al",
        ["battle pass"] = "Savaş bileti",
        ["damage"] = "Hasar",
        ["dash"] = "Atıl",
        ["untwine"] = "Çöz",
        ["waiting for confirmation"] = "Onay bekleniyor",
        ["event time"] = "Etkinlik zamanı",
        ["not enough furniture"] = "Yeterli mobilya yok",
        ["change avatar frame"] = "Avatar çerçevesini değiştir",
        ["enter hint text"] = "İpucu metnini gir",
        ["got the ore time to head back"] = "Cevheri aldım! Geri dönme zamanı",
        ["a new aniimo will definitely appear so remember to come check it out"] = "Yeni bir Aniimo mutlaka ortaya çıkacak; uğrayıp kontrol etmeyi unutma",
        ["a new chapter is about to begin"] = "Yeni bir bölüm başlamak üzere",
        ["a new place means new aniimo"] = "Yeni yer, yeni Aniimo demek",
        ["a beautiful battle like a silent drizzle"] = "Sessiz bir çiseleme gibi güzel bir savaş",
        ["a great menace"] = "Büyük tehdit",
        ["a fair and healthy game environment depends on every pathfinder"] = "Adil ve sağlıklı bir oyun ortamı, her Pathfinder'ın davranışına bağlıdır",
        ["please follow the game rules"] = "Lütfen oyun kurallarına uy",
        ["please follow the rules"] = "Lütfen kurallara uy",
        ["welcome"] = "Hoş geldin",
        ["welcome to aniimo"] = "Aniimo'ya hoş geldin",
        ["respawns after progressing the quest"] = "Görevde ilerleme kaydedilince yeniden ortaya çıkar",
        ["a bomb seed has appeared above a pathfinder watch out"] = "Bir Pathfinder'ın üzerinde Bomba Tohumu belirdi. Dikkat et!",
        ["a nearby pathfinder needs help travel to their world and assist"] = "Yakındaki bir Pathfinder'ın yardıma ihtiyacı var. Dünyasına gidip ona yardım et.",
        ["obtain 3 lumin amber from whisperwake isles"] = "Whisperwake Adaları'ndan 3 Lumin Amber elde et",
        ["learn about world region"] = "Dünya bölgesi hakkında bilgi edin",
        ["shard impact"] = "Parça etkisi",
        ["dialogue portrait"] = "Diyalog portresi",
        ["press"] = "Bas"
    };

    /// <summary>
    /// Single-word table used to count known tokens and for the word-by-word fallback; lookups
    /// ignore case. "the" and "to" map to empty strings so those words disappear from fallback
    /// output, and TranslateWords then collapses the leftover spaces. Every lookup in the shown
    /// code tries this table before ExtendedWords, so for a word in both, this value wins. Only
    /// this table is consulted when a trailing "s" is stripped.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new(StringComparer.OrdinalIgnoreCase)
    {
        ["accept"] = "Kabul et", ["access"] = "Erişim", ["activate"] = "Etkinleştir", ["active"] = "Aktif",
        ["add"] = "Ekle", ["all"] = "Tümü", ["and"] = "ve", ["area"] = "Bölge", ["attack"] = "Saldırı",
        ["available"] = "Mevcut", ["back"] = "Geri", ["battle"] = "Savaş", ["bonus"] = "Bonus",
        ["cancel"] = "İptal", ["change"] = "Değiştir", ["chapter"] = "Bölüm", ["character"] = "Karakter",
        ["claim"] = "Al", ["clear"] = "Temizle", ["close"] = "Kapat", ["collect"] = "Topla",
        ["complete"] = "Tamamla", ["confirm"] = "Onayla", ["continue"] = "Devam et", ["cooldown"] = "Bekleme süresi",
        ["current"] = "Mevcut", ["damage"] = "Hasar", ["defeat"] = "Yen", ["defense"] = "Savunma",
        ["details"] = "Detaylar", ["dodge"] = "Kaçın", ["aim"] = "Nişan al", ["altar"] = "Sunak", ["ancient"] = "Kadim",
        ["armor"] = "Zırh", ["boss"] = "Boss", ["buy"] = "Satın al", ["coins"] = "Madeni paralar",
        ["craft"] = "Üret", ["critical"] = "Kritik", ["currency"] = "Para birimi", ["drop"] = "Ganimet",
        ["drops"] = "Ganimetler", ["effect"] = "Etki", ["event"] = "Etkinlik",
        ["experience"] = "Deneyim", ["faction"] = "Fraksiyon", ["farming"] = "Çiftçilik", ["fire"] = "Ateş",
        ["food"] = "Yiyecek", ["hit"] = "Vuruş", ["magic"] = "Büyü", ["mana"] = "Mana",
        ["monster"] = "Canavar", ["movement"] = "Hareket", ["multiplier"] = "Çarpan", ["pickup"] = "Topla",
        ["power"] = "Güç", ["rank"] = "Rütbe", ["rare"] = "Nadir", ["sell"] = "Sat",
        ["shop"] = "Mağaza", ["spawn"] = "Ortaya çık", ["speed"] = "Hız", ["stamina"] = "Dayanıklılık",
        ["summon"] = "Çağır", ["trade"] = "Takas", ["wave"] = "Dalga", ["weapon"] = "Silah",
        ["world"] = "Dünya", ["zone"] = "Bölge", ["difficulty"] = "Zorluk", ["disabled"] = "Devre dışı",
        ["display"] = "Göster", ["done"] = "Tamamlandı", ["enemy"] = "Düşman", ["enemies"] = "Düşmanlar",
        ["energy"] = "Enerji", ["equip"] = "Kuşan", ["equipped"] = "Kuşanıldı", ["equipment"] = "Ekipman",
        ["exit"] = "Çıkış", ["failed"] = "Başarısız", ["fast"] = "Hızlı", ["find"] = "Bul",
        ["follow"] = "Takip et", ["from"] = "-den", ["full"] = "Dolu", ["game"] = "Oyun",
        ["go"] = "Git", ["guide"] = "Rehber", ["health"] = "Can", ["hold"] = "Basılı tut",
        ["item"] = "Eşya", ["items"] = "Eşyalar", ["key"] = "Tuş", ["farmland"] = "Tarım alanı", ["growth"] = "Büyüme", ["milestone"] = "Dönüm noktası", ["owned"] = "Sahip olunan", ["plant"] = "Bitki", ["rv"] = "RV", ["tonic"] = "Tonik", ["level"] = "Seviye",
        ["limited"] = "Sınırlı", ["loading"] = "Yükleniyor", ["locked"] = "Kilitli", ["main"] = "Ana",
        ["map"] = "Harita", ["maximum"] = "Maksimum", ["menu"] = "Menü", ["mission"] = "Görev",
        ["missions"] = "Görevler", ["mode"] = "Mod", ["new"] = "Yeni", ["next"] = "Sonraki",
        ["no"] = "Hayır", ["not"] = "Değil", ["objective"] = "Hedef", ["ok"] = "Tamam",
        ["open"] = "Aç", ["option"] = "Seçenek", ["options"] = "Seçenekler", ["pause"] = "Duraklat",
        ["play"] = "Oyna", ["player"] = "Oyuncu", ["please"] = "Lütfen", ["press"] = "Bas",
        ["previous"] = "Önceki", ["progress"] = "İlerleme", ["quest"] = "Görev", ["quests"] = "Görevler",
        ["ready"] = "Hazır", ["receive"] = "Al", ["recommended"] = "Önerilen", ["required"] = "Gerekli",
        ["reset"] = "Sıfırla", ["reward"] = "Ödül", ["rewards"] = "Ödüller", ["save"] = "Kaydet",
        ["search"] = "Ara", ["select"] = "Seç", ["settings"] = "Ayarlar", ["skill"] = "Yetenek",
        ["skills"] = "Yetenekler", ["start"] = "Başlat", ["status"] = "Durum", ["stop"] = "Durdur",
        ["story"] = "Hikâye", ["strength"] = "Güç", ["success"] = "Başarılı", ["target"] = "Hedef",
        ["team"] = "Takım", ["the"] = "", ["this"] = "Bu", ["to"] = "", ["tutorial"] = "Eğitim", ["unlock"] = "Kilidi aç",
        ["upgrade"] = "Yükselt", ["use"] = "Kullan", ["view"] = "Görüntüle", ["warning"] = "Uyarı",
        ["with"] = "ile", ["yes"] = "Evet", ["your"] = "Senin", ["you"] = "Sen", ["xp"] = "DP"
    };

    /// <summary>
    /// Second word table, consulted after Words by IsKnownWord, IsKnownTurkishWordForm,
    /// TranslateAsync and TranslateWords. Keys that also appear in Words, such as "guide", "zone",
    /// "maximum", "defense" and "stamina", are never resolved through this table. Words found here
    /// count as known for the OCR label and fallback thresholds.
    /// </summary>
    private static readonly Dictionary<string, string> ExtendedWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cable"] = "Kablo",
        ["friend"] = "Arkadaş", ["friends"] = "Arkadaşlar",
        ["appearance"] = "Görünüm", ["inventory"] = "Envanter", ["rules"] = "Kurallar",
        ["sound"] = "Ses", ["party"] = "Grup", ["free"] = "Ücretsiz", ["heal"] = "İyileş",
        ["info"] = "Bilgi", ["handbook"] = "El kitabı", ["management"] = "Yönetim",
        ["aniilog"] = "Aniimo Günlüğü", ["courses"] = "Kurslar", ["album"] = "Albüm",
        ["survey"] = "Anket", ["events"] = "Etkinlikler", ["log"] = "Kayıt",
        ["operation"] = "Operasyon", ["egg"] = "Yumurta", ["heist"] = "Soygun",
        ["institute"] = "Enstitü", ["sim"] = "Simülasyon", ["return"] = "Dön", ["night"] = "Gece",
        ["ability"] = "Yetenek", ["accuracy"] = "İsabet", ["action"] = "Aksiyon", ["agility"] = "Çeviklik",
        ["ammo"] = "Mühimmat", ["amount"] = "Miktar", ["analyze"] = "Analiz et", ["arena"] = "Arena",
        ["artifact"] = "Eser", ["assist"] = "Yardım", ["auto"] = "Otomatik", ["autoattack"] = "Otomatik saldırı",
        ["backpack"] = "Sırt çantası", ["balance"] = "Denge", ["barrier"] = "Bariyer", ["base"] = "Üs",
        ["beast"] = "Canavar", ["bleed"] = "Kanama", ["block"] = "Blokla", ["blueprint"] = "Plan",
        ["buff"] = "Güçlendirme", ["build"] = "İnşa et", ["camp"] = "Kamp", ["cast"] = "Büyü yap",
        ["challenge"] = "Meydan okuma", ["chest"] = "Sandık", ["checkpoint"] = "Kontrol noktası",
        ["class"] = "Sınıf", ["combo"] = "Kombo", ["common"] = "Yaygın", ["companion"] = "Yoldaş",
        ["consume"] = "Tüket", ["control"] = "Kontrol", ["crafting"] = "Üretim",
        ["daily"] = "Günlük", ["deflect"] = "Saptır", ["delivery"] = "Teslimat", ["deploy"] = "Konuşlandır",
        ["destroy"] = "Yok et", ["dialogue"] = "Diyalog", ["discovery"] = "Keşif", ["distance"] = "Mesafe",
        ["dungeon"] = "Zindan", ["duration"] = "Süre", ["early"] = "Erken", ["elite"] = "Seçkin",
        ["empty"] = "Boş", ["encounter"] = "Karşılaşma", ["endless"] = "Sonsuz", ["entrance"] = "Giriş",
        ["escape"] = "Kaçış", ["eventual"] = "Nihai", ["execute"] = "Uygula", ["explore"] = "Keşfet",
        ["failure"] = "Başarısızlık", ["familiar"] = "Aşina", ["fishing"] = "Balıkçılık",
        ["flame"] = "Alev", ["floor"] = "Kat", ["focus"] = "Odak", ["forge"] = "Dövme ocağı",
        ["formation"] = "Diziliş", ["found"] = "Bulundu", ["freeze"] = "Dondur", ["gather"] = "Topla",
        ["gear"] = "Donanım", ["gold"] = "Altın", ["grant"] = "Ver", ["guard"] = "Nöbetçi",
        ["guide"] = "Rehber", ["hard"] = "Zor", ["hatch"] = "Kuluçkadan çıkar", ["hazard"] = "Tehlike",
        ["hidden"] = "Gizli", ["hitpoints"] = "Can puanı", ["holy"] = "Kutsal", ["hunger"] = "Açlık",
        ["ice"] = "Buz", ["ignore"] = "Yoksay", ["impact"] = "Darbe", ["incoming"] = "Gelen",
        ["increase"] = "Artır", ["infinite"] = "Sonsuz", ["interact"] = "Etkileşime gir",
        ["journal"] = "Günlük", ["jump"] = "Zıpla", ["knockback"] = "Geri itme", ["leader"] = "Lider", ["legendary"] = "Efsanevi",
        ["loot"] = "Ganimet", ["luck"] = "Şans", ["manual"] = "Elle", ["match"] = "Eşleşme",
        ["maximum"] = "Maksimum", ["melee"] = "Yakın dövüş", ["merchant"] = "Tüccar", ["minimum"] = "Minimum",
        ["mod"] = "Mod", ["modify"] = "Değiştir", ["multiplayer"] = "Çok oyunculu", ["normal"] = "Normal",
        ["notification"] = "Bildirim", ["offline"] = "Çevrimdışı", ["online"] = "Çevrimiçi",
        ["parry"] = "Karşıla", ["passive"] = "Pasif", ["perk"] = "Avantaj", ["pierce"] = "Delici",
        ["poison"] = "Zehir", ["portal"] = "Portal", ["potion"] = "İksir", ["precision"] = "Hassasiyet",
        ["preview"] = "Önizleme", ["questline"] = "Görev zinciri", ["quick"] = "Hızlı", ["ranged"] = "Menzilli",
        ["reload"] = "Yeniden doldur", ["respawn"] = "Yeniden doğ", ["revive"] = "Dirilt", ["roll"] = "Yuvarlan",
        ["round"] = "Tur", ["safe"] = "Güvenli", ["season"] = "Sezon", ["shield"] = "Kalkan",
        ["shrine"] = "Tapınak", ["silent"] = "Sessiz", ["slot"] = "Yuva", ["slow"] = "Yavaş",
        ["snow"] = "Kar", ["special"] = "Özel", ["stun"] = "Sersemlet", ["survival"] = "Hayatta kalma",
        ["swim"] = "Yüz", ["talent"] = "Yetenek",
        ["temporary"] = "Geçici", ["tier"] = "Kademe", ["timer"] = "Zamanlayıcı", ["token"] = "Jeton",
        ["training"] = "Eğitim", ["trap"] = "Tuzak", ["treasure"] = "Hazine", ["trial"] = "Sınama",
        ["ultimate"] = "Üstün yetenek", ["unique"] = "Benzersiz", ["unlimited"] = "Sınırsız", ["vault"] = "Kasa",
        ["victory"] = "Zafer", ["village"] = "Köy", ["visible"] = "Görünür", ["wand"] = "Değnek",
        ["water"] = "Su", ["weak"] = "Zayıf", ["weight"] = "Ağırlık", ["wild"] = "Vahşi",
        ["winter"] = "Kış", ["zone"] = "Bölge",
        ["aniimo"] = "Aniimo",
        ["pathfinder"] = "Pathfinder",
        ["homeland"] = "Yurt",
        ["branch"] = "Dal",
        ["fragrance"] = "Koku",
        ["sacred"] = "Kutsal",
        ["sanctum"] = "Kutsal alan",
        ["region"] = "Bölge",
        ["isles"] = "Adalar",
        ["forest"] = "Orman",
        ["meadow"] = "Çayır",
        ["landing"] = "İskele",
        ["ridge"] = "Sırt",
        ["vale"] = "Vadi",
        ["woods"] = "Ormanlık",
        ["highlands"] = "Yaylalar",
        ["ore"] = "Cevher",
        ["amber"] = "Kehribar",
        ["seed"] = "Tohum",
        ["scent"] = "Koku",
        ["flower"] = "Çiçek",
        ["flowers"] = "Çiçekler",
        ["furniture"] = "Mobilya",
        ["avatar"] = "Avatar",
        ["frame"] = "Çerçeve",
        ["hint"] = "İpucu",
        ["confirmation"] = "Onay",
        ["appeared"] = "Ortaya çıktı",
        ["defense"] = "Savunma",
        ["stamina"] = "Dayanıklılık",
        ["recovery"] = "Yenilenme",
        ["capacity"] = "Kapasite",
        ["archivist"] = "Arşivci",
        ["blacksmith"] = "Demirci",
        ["scout"] = "İzci",
        ["frostbite"] = "Donma",
        ["fog"] = "Sis",
        ["thick"] = "Yoğun",
        ["bandit"] = "Haydut",
        ["captain"] = "Kaptan",
        ["silver"] = "Gümüş",
        ["coin"] = "Para",
        ["hunting"] = "Av",
        ["bow"] = "Yay",
        ["supply"] = "Erzak",
        ["crate"] = "Sandık",
        ["crates"] = "Sandıklar",
        ["draught"] = "İksir",
        ["healing"] = "İyileştirici",
        ["trail"] = "Patika",
        ["shipment"] = "Sevkiyat",
        ["shipments"] = "Sevkiyatlar",
        ["mountain"] = "Dağ",
        ["bridge"] = "Köprü",
        ["temple"] = "Tapınak",
        ["ruined"] = "Yıkık",
        ["field"] = "Bölge",
        ["frozen"] = "Donmuş",
        ["narrow"] = "Dar",
        ["storm"] = "Fırtına",
        ["passes"] = "Geçer",
        ["moonstone"] = "Aytaşı",
        ["moonstones"] = "Aytaşları",
        ["frost"] = "Buz",
        ["shards"] = "Parçalar",
        ["pack"] = "Çanta",

    };

    /// <summary>
    /// Phrase table keyed by the same normalization that callers apply to input, compared
    /// ordinally. If two keys normalize to the same string, GroupBy keeps the value of the first
    /// pair enumerated from Phrases. It must stay declared after Phrases, because static field
    /// initializers run in textual order and Phrases would still be null here otherwise.
    /// </summary>
    private static readonly Dictionary<string, string> NormalizedPhrases = Phrases
        .Select(pair => (Key: TextUtils.NormalizeForCache(pair.Key), pair.Value))
        .GroupBy(pair => pair.Key, StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal);

    /// <summary>
    /// Turkish casing rules, used by SentenceCase so that a leading 'i' becomes dotted 'İ' rather
    /// than 'I'. For example, "iksir" becomes "İksir".
    /// </summary>
    private static readonly TextInfo TurkishTextInfo = CultureInfo.GetCultureInfo("tr-TR").TextInfo;

    public string Name => "Quadarel oyun sözlüğü";

    /// <summary>
    /// Case-insensitive because both tables use OrdinalIgnoreCase. The check is exact, with no
    /// plural or stem handling, so "Quest" is known but "questing" is not.
    /// </summary>
    public static bool IsKnownWord(string word) => Words.ContainsKey(word) || ExtendedWords.ContainsKey(word);

    /// <summary>
    /// Decides whether a Turkish word is the dictionary translation of an English word, either bare
    /// or with one common case, possessive or plural ending. Example: for "map" the base is
    /// "Harita". A target whose normalized form is the normalized base plus "da" returns true,
    /// while the base plus "lardan" returns false, because only the listed single endings are
    /// accepted.
    /// </summary>
    public static bool IsKnownTurkishWordForm(string englishWord, string targetWord)
    {
        // Words is tried first and ExtendedWords only when Words lacks the key. An English word in
        // neither table returns false without looking at the target.
        if ((!Words.TryGetValue(englishWord, out var baseWord) && !ExtendedWords.TryGetValue(englishWord, out baseWord)))
            return false;

        // Spaces are removed from both sides after normalization, so a multi-word base such as
        // "Kabul et" compares equal to a target written with or without the space.
        var normalizedBase = TextUtils.NormalizeForCache(baseWord).Replace(" ", string.Empty, StringComparison.Ordinal);
        var normalizedTarget = TextUtils.NormalizeForCache(targetWord).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (normalizedTarget.Equals(normalizedBase, StringComparison.Ordinal))
            return true;

        // Anything that does not begin with the whole base is rejected. There is no handling of
        // stem changes, so a form like "Sandığı" for the base "Sandık" fails here.
        if (!normalizedTarget.StartsWith(normalizedBase, StringComparison.Ordinal))
            return false;

        // The remainder after the base must be exactly one listed ending. Combined endings such as
        // "larda" fail; only "ları" and "leri" are listed as combinations.
        var suffix = normalizedTarget[normalizedBase.Length..];
        return suffix is "da" or "de" or "ta" or "te" or "ın" or "in" or "un" or "ün"
            or "la" or "le" or "sı" or "si" or "su" or "sü"
            or "dan" or "den" or "tan" or "ten"
            or "lar" or "ler" or "ları" or "leri"
            or "a" or "e" or "i" or "u" or "ü" or "ı";
    }

    /// <summary>
    /// True only for an exact whole-string match after normalization; a listed phrase inside longer
    /// text does not count.
    /// </summary>
    public static bool IsExactPhrase(string source) =>
        NormalizedPhrases.ContainsKey(TextUtils.NormalizeForCache(source));

    /// <summary>
    /// This decides whether recognized text looks like a real game label rather than noise. An
    /// exact phrase always passes. Otherwise the rule tightens as there are fewer tokens. One token
    /// must be known. Two tokens must both be known, and neither may be a single letter. Three or
    /// more tokens may not contain a lone letter other than "a" or "i" (in either case), and they
    /// need a known share of at least 55% for up to 5 tokens and 45% for more.
    /// </summary>
    public static bool IsKnownOcrLabel(string source)
    {
        // An exact phrase passes even when its words are absent from both word tables, for example
        // a name phrase listed only in Phrases.
        if (IsExactPhrase(source))
            return true;

        // Tokens are runs of ASCII letters with at most one apostrophe part, so digits,
        // punctuation and non-ASCII letters are never counted. "Level 12!" yields one token.
        var tokens = 0;
        var known = 0;
        var hasInvalidToken = false;
        var hasSingleLetter = false;
        foreach (Match match in WordTokensRegex().Matches(source))
        {
            var word = match.Value;
            tokens++;
            if (IsKnownWord(word))
                known++;
            // Two flags are kept. Any one-letter token blocks a two-token label, while only
            // one-letter tokens other than a/A/i/I block longer labels. Example: "a map" fails as
            // two tokens, but "open a map" has two known words out of three and passes.
            if (word.Length == 1)
                hasSingleLetter = true;
            if (word.Length == 1 && word is not ("a" or "i" or "A" or "I"))
                hasInvalidToken = true;
        }

        if (tokens == 0)
            return false;
        if (tokens == 1)
            return known == 1;
        if (tokens == 2)
            return known == 2 && !hasSingleLetter;
        if (hasInvalidToken)
            return false;

        // Thresholds with numbers: 3 tokens need ceil(1.65) = 2 known, 5 need ceil(2.75) = 3, 6
        // need ceil(2.7) = 3 and 10 need ceil(4.5) = 5. Stop words like "the" and "to" count as
        // known because they are keys in Words.
        return known >= Math.Ceiling(tokens * (tokens <= 5 ? 0.55 : 0.45));
    }

    /// <summary>
    /// Succeeds only for an exact phrase, a recognized template or a lone known word. Longer free
    /// text returns false with the out value set to the source, unlike TranslateAsync, which also
    /// tries word-by-word output.
    /// </summary>
    public bool TryTranslateKnown(string source, out string translated)
    {
        var normalized = TextUtils.NormalizeForCache(source);
        // The null-forgiving operator covers the miss case of TryGetValue; every path after a miss
        // assigns translated again before returning.
        if (NormalizedPhrases.TryGetValue(normalized, out translated!))
        {
            // The lookup uses the normalized text, but end punctuation is taken from the raw
            // source.
            translated = PreserveTerminalSentencePunctuation(source, translated);
            return true;
        }

        // Templates are matched against the normalized string, not the raw source.
        if (TryTranslateDynamicGamePhrase(normalized, out translated))
        {
            translated = PreserveTerminalSentencePunctuation(source, translated);
            return true;
        }

        // Exactly one ASCII word token is required, and other characters such as digits come
        // along. "Map 2" goes to TranslateWords as a whole and becomes "Harita 2".
        var matches = WordTokensRegex().Matches(source);
        if (matches.Count == 1 && IsKnownWord(matches[0].Value))
        {
            translated = TranslateWords(source);
            // A result equal to the source, ignoring case, counts as failure. So "rv" (mapped to
            // "RV") and "boss" (mapped to "Boss") return false even though the word is known.
            return !string.IsNullOrWhiteSpace(translated) &&
                !string.Equals(translated, source, StringComparison.OrdinalIgnoreCase);
        }

        // On failure the out value is the unchanged source, not an empty string.
        translated = source;
        return false;
    }

    /// <summary>
    /// Runs synchronously and returns completed tasks. The steps are, in order: exact phrase,
    /// templates, a "reach level N" check, then a word-by-word fallback gated by how many tokens
    /// are known. Whenever a step gives up, the unchanged source is the result.
    /// </summary>
    public Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        var normalized = TextUtils.NormalizeForCache(source);
        if (NormalizedPhrases.TryGetValue(normalized, out var translated))
            return Task.FromResult(PreserveTerminalSentencePunctuation(source, translated));
        if (TryTranslateDynamicGamePhrase(normalized, out translated))
            return Task.FromResult(PreserveTerminalSentencePunctuation(source, translated));

        // Whitespace is collapsed and trimmed before the level check, so "Reach   level 35"
        // matches with its number kept. IgnoreCase lets "REACH LEVEL 35" match too.
        var text = WhitespaceRegex().Replace(source, " ").Trim();
        var levelMatch = ReachLevelRegex().Match(text);
        if (levelMatch.Success)
            return Task.FromResult(PreserveTerminalSentencePunctuation(source, $"{levelMatch.Groups[1].Value}. seviyeye ulaş"));

        // The token loop returns as soon as it sees a thirteenth ASCII word, so text longer than
        // 12 words comes back unchanged without any word translation.
        var tokens = 0;
        var known = 0;
        foreach (Match match in WordTokensRegex().Matches(source))
        {
            tokens++;
            if (Words.ContainsKey(match.Value) || ExtendedWords.ContainsKey(match.Value))
                known++;
            if (tokens > 12)
                return Task.FromResult(source);
        }

        // At least 65% of tokens must be known, rounded up: 1 token needs 1, 3 need ceil(1.95) =
        // 2, 4 need ceil(2.6) = 3 and 12 need ceil(7.8) = 8. Text with no ASCII words at all, such
        // as "12/20", comes back unchanged.
        if (tokens == 0 || known < Math.Ceiling(tokens * 0.65))
            return Task.FromResult(source);

        // The collapsed text, not the raw source, goes to the fallback; a blank result falls back
        // to the source.
        var fallback = TranslateWords(text);
        return Task.FromResult(string.IsNullOrWhiteSpace(fallback) ? source : fallback);
    }

    /// <summary>
    /// Tries the prompt and counter templates in a fixed order and stops at the first success. A
    /// "press/hold KEY to interact" prompt must be caught before the generic key-action template,
    /// which would otherwise word it with "etkileşime geçmek için". All patterns are lower-case
    /// without IgnoreCase, so they only match normalized input that is in lower case. On failure
    /// the out value is empty.
    /// </summary>
    private static bool TryTranslateDynamicGamePhrase(string normalized, out string translated)
    {
        // The StartsWith checks skip the regex entirely for text that cannot begin with a prompt
        // verb.
        var interactMatch = normalized.StartsWith("press ", StringComparison.Ordinal) ||
            normalized.StartsWith("hold ", StringComparison.Ordinal)
            ? InteractPromptRegex().Match(normalized)
            : Match.Empty;
        if (interactMatch.Success)
        {
            // Group 1 is the verb and group 2 the key binding. Example: "press f to interact"
            // gives key "F" and "F tuşuna basarak etkileşime geç."; with "hold" it becomes "F
            // tuşunu basılı tutarak etkileşime geç.".
            var interactionKey = FormatGameInputKey(interactMatch.Groups[2].Value);
            translated = interactMatch.Groups[1].Value == "hold"
                ? interactionKey + " tuşunu basılı tutarak etkileşime geç."
                : interactionKey + " tuşuna basarak etkileşime geç.";
            return true;
        }

        var keyActionMatch = normalized.StartsWith("press ", StringComparison.Ordinal) ||
                normalized.StartsWith("hold ", StringComparison.Ordinal) ||
                normalized.StartsWith("tap ", StringComparison.Ordinal) ||
                normalized.StartsWith("use ", StringComparison.Ordinal)
            ? KeyActionPromptRegex().Match(normalized)
            : Match.Empty;
        // Group 3 is one or two words after "to", and only actions listed in
        // TryGetGameActionInfinitive are accepted. A three-word action fails the regex, and an
        // unlisted verb fails the lookup; either way the text falls through to the later checks.
        if (keyActionMatch.Success && TryGetGameActionInfinitive(keyActionMatch.Groups[3].Value, out var actionInfinitive))
        {
            var actionKey = FormatGameInputKey(keyActionMatch.Groups[2].Value);
            var promptAction = keyActionMatch.Groups[1].Value;
            var keyActionText = promptAction switch
            {
                "hold" => $"{actionInfinitive} için {actionKey} tuşunu basılı tut",
                "tap" => $"{actionInfinitive} için {actionKey} tuşuna dokun",
                "use" => $"{actionInfinitive} için {actionKey} tuşunu kullan",
                _ => $"{actionInfinitive} için {actionKey} tuşuna bas"
            };
            // SentenceCase upper-cases only the first character, which here belongs to the
            // infinitive; the key keeps its own formatting.
            translated = SentenceCase(keyActionText);
            return true;
        }

        // Handles a bare key prompt with nothing after the key, such as "press esc" giving "Esc
        // tuşuna bas". This output is not passed through SentenceCase because it already starts
        // with the formatted key.
        var keyMatch = normalized.StartsWith("press ", StringComparison.Ordinal) ||
                normalized.StartsWith("hold ", StringComparison.Ordinal) ||
                normalized.StartsWith("tap ", StringComparison.Ordinal) ||
                normalized.StartsWith("use ", StringComparison.Ordinal)
            ? KeyPromptRegex().Match(normalized)
            : Match.Empty;
        if (keyMatch.Success)
        {
            var key = FormatGameInputKey(keyMatch.Groups[2].Value);
            var promptAction = keyMatch.Groups[1].Value;
            translated = promptAction switch
            {
                "press" => $"{key} tuşuna bas",
                "hold" => $"{key} tuşunu basılı tut",
                "tap" => $"{key} tuşuna dokun",
                _ => $"{key} tuşunu kullan"
            };
            return true;
        }

        // None of the sentence templates shares a first word with the counters below, so the two
        // groups cannot both match the same text.
        if (TryTranslateParameterizedGamePhrase(normalized, out translated))
            return true;

        // Example: "upgrade rv to level 7" gives "RV'yi 7. seviyeye yükselt". Level 12 is an exact
        // key in Phrases and is found before this point. The level is limited to one to three
        // digits.
        var rvMatch = MatchIfStartsWith(normalized, "upgrade rv to level ", UpgradeRvRegex());
        if (rvMatch.Success)
        {
            translated = $"RV'yi {rvMatch.Groups[1].Value}. seviyeye yükselt";
            return true;
        }

        // Example: "farmland level 3" gives "Tarım alanı · Seviye 3"; the level has at most two
        // digits.
        var farmlandMatch = MatchIfStartsWith(normalized, "farmland ", FarmlandLevelRegex());
        if (farmlandMatch.Success)
        {
            translated = $"Tarım alanı · Seviye {farmlandMatch.Groups[1].Value}";
            return true;
        }

        // The \s* in the pattern lets the count touch the label, so "owned12" and "owned 12" both
        // give "Sahip olunan: 12". The prefix check has no trailing space for the same reason.
        var ownedMatch = MatchIfStartsWith(normalized, "owned", OwnedCountRegex());
        if (ownedMatch.Success)
        {
            translated = $"Sahip olunan: {ownedMatch.Groups[1].Value}";
            return true;
        }

        // Example: "growing 5m 30s" gives "Büyüyor: 5 dk 30 sn". Minutes take up to three digits
        // and seconds up to two.
        var growingMatch = MatchIfStartsWith(normalized, "growing", GrowingTimerRegex());
        if (growingMatch.Success)
        {
            translated = $"Büyüyor: {growingMatch.Groups[1].Value} dk {growingMatch.Groups[2].Value} sn";
            return true;
        }

        // On failure the out value is empty, not the input.
        translated = string.Empty;
        return false;
    }

    /// <summary>
    /// Maps an English action of one or two lower-case words to a Turkish infinitive for the "…
    /// için X tuşuna bas" wording. Matching is exact and case-sensitive, and anything else yields
    /// an empty string and false. A word can map differently than in the word tables; for example,
    /// "block" is "engellemek" here but "Blokla" in ExtendedWords.
    /// </summary>
    private static bool TryGetGameActionInfinitive(string action, out string infinitive)
    {
        infinitive = action switch
        {
            "jump" => "zıplamak",
            "attack" => "saldırmak",
            "move" => "hareket etmek",
            "sprint" or "run" => "koşmak",
            "crouch" => "çömelmek",
            "dodge" => "kaçınmak",
            "roll" => "yuvarlanmak",
            "shoot" => "ateş etmek",
            "aim" => "nişan almak",
            "block" => "engellemek",
            "parry" => "savuşturmak",
            "reload" => "yeniden doldurmak",
            "heal" => "iyileşmek",
            "open" => "açmak",
            "close" => "kapatmak",
            "confirm" => "onaylamak",
            "skip" => "atlamak",
            "select" => "seçmek",
            "interact" => "etkileşime geçmek",
            "climb" => "tırmanmak",
            "swim" => "yüzmek",
            "sneak" => "gizlice yürümek",
            "collect" => "toplamak",
            "throw" => "fırlatmak",
            "cast" => "büyü yapmak",
            "dash" => "atılmak",
            "talk" => "konuşmak",
            "open inventory" => "envanteri açmak",
            "open map" => "haritayı açmak",
            "open door" => "kapıyı açmak",
            "open chest" => "sandığı açmak",
            "open menu" => "menüyü açmak",
            "close inventory" => "envanteri kapatmak",
            "close map" => "haritayı kapatmak",
            "close door" => "kapıyı kapatmak",
            "close menu" => "menüyü kapatmak",
            "use item" => "eşyayı kullanmak",
            "use potion" => "iksiri kullanmak",
            "equip weapon" => "silahı kuşanmak",
            "switch weapon" or "change weapon" => "silah değiştirmek",
            "pick up" => "yerden almak",
            "take cover" => "siper almak",
            "lock on" => "hedefe kilitlenmek",
            _ => string.Empty
        };
        return infinitive.Length > 0;
    }

    /// <summary>
    /// Turns a captured key binding into display form. With '+', each piece is formatted on its
    /// own: "ctrl + s" gives "Ctrl+S". Without '+', leading modifier words are split off and joined
    /// with '+', at most three and never the last word. So "ctrl shift a" gives "Ctrl+Shift+A" and
    /// "alt page up" gives "Alt+Page Up". "left shift" starts with a non-modifier, so the whole
    /// string is formatted as one name and becomes "Shift".
    /// </summary>
    private static string FormatGameInputKey(string key)
    {
        if (key.Contains('+'))
            return string.Join("+", key.Split('+').Select(FormatGameInputKeyPart));

        var parts = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var modifierCount = 0;
        // The limit parts.Length - 1 keeps at least one word for the key itself, so a lone "shift"
        // is the key rather than an empty modifier list. The limit of 3 matches the {1,3} in the
        // binding pattern.
        while (modifierCount < Math.Min(3, parts.Length - 1) && IsGameInputModifier(parts[modifierCount]))
            modifierCount++;

        if (modifierCount == 0)
            return FormatGameInputKeyPart(key);

        var actionPart = string.Join(" ", parts.Skip(modifierCount));
        var modifierParts = parts.Take(modifierCount).Select(FormatGameInputKeyPart);
        return string.Join("+", modifierParts.Append(FormatGameInputKeyPart(actionPart)));
    }

    /// <summary>
    /// Only bare modifier words count; names such as "left shift" are not treated as modifiers
    /// here.
    /// </summary>
    private static bool IsGameInputModifier(string key) =>
        key is "ctrl" or "control" or "windows" or "command" or "shift" or "alt" or "win" or "cmd";

    /// <summary>
    /// Maps one key name to its label. Left/right variants and synonyms are folded together, arrows
    /// become symbols and mouse buttons get Turkish names. Unlisted names are title-cased word by
    /// word: a one-letter word, or one starting with 'f', is fully upper-cased, and others get only
    /// a capital first letter. Examples: "f5" gives "F5", "num 5" gives "Num 5", "mouse 4" gives
    /// "Mouse 4" and "lb" gives "Lb".
    /// </summary>
    private static string FormatGameInputKeyPart(string key) => key.Trim() switch
    {
        "space" or "spacebar" or "space bar" => "Space",
        "enter" or "return" => "Enter",
        "escape" or "esc" => "Esc",
        "tab" => "Tab",
        "left ctrl" or "control" or "ctrl" or "right ctrl" or "left control" or "right control" => "Ctrl",
        "shift" or "left shift" or "right shift" => "Shift",
        "left alt" or "right alt" or "alt" => "Alt",
        "win" or "windows" => "Win",
        "cmd" or "command" => "Cmd",
        "backspace" => "Backspace",
        "delete" => "Delete",
        "insert" => "Insert",
        "home" => "Home",
        "end" => "End",
        "start" => "Start",
        "select" => "Select",
        "options" => "Options",
        "page up" => "Page Up",
        "page down" => "Page Down",
        "arrow up" or "up" => "↑",
        "down" or "arrow down" => "↓",
        "left" or "arrow left" => "←",
        "right" or "arrow right" => "→",
        "d pad up" => "D-pad ↑",
        "d pad down" => "D-pad ↓",
        "d pad left" => "D-pad ←",
        "d pad right" => "D-pad →",
        "lmb" or "left mouse" or "left mouse button" => "Sol fare",
        "rmb" or "right mouse" or "right mouse button" => "Sağ fare",
        "mmb" or "middle mouse" or "middle mouse button" => "Orta fare",
        "button a" or "gamepad a" => "A",
        "button b" or "gamepad b" => "B",
        "button x" or "gamepad x" => "X",
        "button y" or "gamepad y" => "Y",
        _ => string.Join(" ", key.Trim().Split(' ').Select(part =>
            part.Length == 1 || part.Length > 1 && part[0] == 'f'
                ? part.ToUpperInvariant()
                : char.ToUpperInvariant(part[0]) + part[1..]))
    };

    /// <summary>
    /// Tries a fixed list of sentence templates, each guarded by its first word. A regex match
    /// counts only if every captured slot is found in its lookup table, so an unknown name makes
    /// that template fail and the next one is tried. Lazy groups stop at the next fixed word, and
    /// the final group takes the rest of the string. The output reorders slots into Turkish word
    /// order and uses the grammatical case each position needs, which is why each kind of term has
    /// separate tables per case.
    /// </summary>
    private static bool TryTranslateParameterizedGamePhrase(string normalized, out string translated)
    {
        // Example: "the fast travel is unavailable until you complete the missing scout" gives
        // "Kayıp izci görevi tamamlanana kadar hızlı seyahat özelliği kullanılamaz." Three
        // templates start with "the ", so a failed lookup here still lets the later ones try.
        var match = MatchIfStartsWith(normalized, "the ", UnavailableUntilQuestRegex());
        if (match.Success &&
            TryGetMechanic(match.Groups[1].Value, out var mechanic) &&
            TryGetObjective(match.Groups[2].Value, out var objective))
        {
            translated = SentenceCase($"{objective} görevi tamamlanana kadar {mechanic} özelliği kullanılamaz.");
            return true;
        }

        // Example: "wait until the storm passes before crossing the frozen river" gives "Donmuş
        // nehri geçmeden önce fırtınanın dinmesini bekle."
        match = MatchIfStartsWith(normalized, "wait ", WaitForWeatherRegex());
        if (match.Success &&
            TryGetWeatherToWaitFor(match.Groups[1].Value, out var weather) &&
            TryGetCrossingAccusative(match.Groups[2].Value, out var warningLocation))
        {
            translated = SentenceCase($"{warningLocation} geçmeden önce {weather} bekle.");
            return true;
        }

        // Example: "we should take the forest trail before the thick fog gets worse" gives "Yoğun
        // sis şiddetlenmeden orman yolunu kullanmalıyız."
        match = MatchIfStartsWith(normalized, "we ", TakeRouteBeforeWeatherRegex());
        if (match.Success &&
            TryGetRouteAccusative(match.Groups[1].Value, out var route) &&
            TryGetWeather(match.Groups[2].Value, out var urgentWeather))
        {
            translated = SentenceCase($"{urgentWeather} şiddetlenmeden {route} kullanmalıyız.");
            return true;
        }

        // Example: "move the silver coins to the camp vault before the timer ends" gives "Süre
        // dolmadan gümüş paraları kamp kasasına taşı."
        match = MatchIfStartsWith(normalized, "move ", MoveItemBeforeTimerRegex());
        if (match.Success &&
            TryGetItemAccusative(match.Groups[1].Value, out var movedItem) &&
            TryGetDestination(match.Groups[2].Value, out var destination))
        {
            translated = SentenceCase($"Süre dolmadan {movedItem} {destination} taşı.");
            return true;
        }

        // Reuses movedItem for the item slot. Example: "do not use the healing herbs while poison
        // is active" gives "Zehir etkisindeyken şifalı otları kullanma."
        match = MatchIfStartsWith(normalized, "do ", DoNotUseDuringActiveRegex());
        if (match.Success &&
            TryGetItemAccusative(match.Groups[1].Value, out movedItem) &&
            TryGetStatus(match.Groups[2].Value, out var status))
        {
            translated = SentenceCase($"{status} etkisindeyken {movedItem} kullanma.");
            return true;
        }

        // Example: "use a mana draught to restore your stamina" gives "Dayanıklılığını yenilemek
        // için mana iksiri kullan." The key-prompt checks earlier also see this "use " text, but
        // they need "to" right after the key and so do not match it.
        match = MatchIfStartsWith(normalized, "use ", UsePotionToRestoreRegex());
        if (match.Success &&
            TryGetPotion(match.Groups[1].Value, out var potion) &&
            TryGetResource(match.Groups[2].Value, out var restoredResource))
        {
            translated = SentenceCase($"{restoredResource} yenilemek için {potion} kullan.");
            return true;
        }

        // Example: "talk to the scout about the lost shipment" gives "Kayıp sevkiyat hakkında
        // izciyle konuş."
        match = MatchIfStartsWith(normalized, "talk ", TalkToPersonAboutQuestRegex());
        if (match.Success &&
            TryGetPersonWith(match.Groups[1].Value, out var personWith) &&
            TryGetObjective(match.Groups[2].Value, out var talkObjective))
        {
            translated = SentenceCase($"{talkObjective} hakkında {personWith} konuş.");
            return true;
        }

        // Has three slots, all checked against tables. Example: "the captain left frost shards
        // beside the north tower" gives "Kaptan, buz parçalarını kuzey kulesinin yanına bırakmış."
        match = MatchIfStartsWith(normalized, "the ", PersonLeftItemRegex());
        if (match.Success &&
            TryGetPerson(match.Groups[1].Value, out var itemPerson) &&
            TryGetCollectible(match.Groups[2].Value, out var found) &&
            TryGetLandmarkGenitive(match.Groups[3].Value, out var foundLandmark))
        {
            translated = SentenceCase($"{itemPerson}, {found} {foundLandmark} yanına bırakmış.");
            return true;
        }

        // Example: "your iron hammer deals extra damage against the stone guardian" gives "Demir
        // çekiç, taş muhafıza karşı daha fazla hasar verir."
        match = MatchIfStartsWith(normalized, "your ", WeaponDamageAgainstRegex());
        if (match.Success &&
            TryGetWeapon(match.Groups[1].Value, out var weapon) &&
            TryGetEnemyDative(match.Groups[2].Value, out var bonusEnemy))
        {
            translated = SentenceCase($"{weapon}, {bonusEnemy} karşı daha fazla hasar verir.");
            return true;
        }

        // Example: "find the moonstones near the old harbor" gives "Eski limanın yakınında
        // aytaşlarını bul."
        match = MatchIfStartsWith(normalized, "find ", FindItemNearLandmarkRegex());
        if (match.Success &&
            TryGetCollectible(match.Groups[1].Value, out found) &&
            TryGetLandmarkGenitive(match.Groups[2].Value, out foundLandmark))
        {
            translated = SentenceCase($"{foundLandmark} yakınında {found} bul.");
            return true;
        }

        // The count is copied as digits. The noun goes through TryGetCountedNoun, whose fallback
        // accepts any term with a non-blank word translation, so the enemy slot is the one that
        // usually decides the match. Example: "collect 5 moonstones before the frost giant
        // returns" gives "Buz devi dönmeden önce 5 aytaşı topla."
        match = MatchIfStartsWith(normalized, "collect ", CollectBeforeEnemyReturnsRegex());
        if (match.Success &&
            TryGetCountedNoun(match.Groups[2].Value, out movedItem) &&
            TryGetEnemyNominative(match.Groups[3].Value, out var returningEnemy))
        {
            translated = SentenceCase($"{returningEnemy} dönmeden önce {match.Groups[1].Value} {movedItem} topla.");
            return true;
        }

        // Example: "the lower vault opens after you defeat the iron golem" gives "Demir golem
        // yenilince alt kasa açılır."
        match = MatchIfStartsWith(normalized, "the ", LocationOpensAfterDefeatRegex());
        if (match.Success &&
            TryGetLocation(match.Groups[1].Value, out var openingLocation) &&
            TryGetEnemyNominative(match.Groups[2].Value, out var defeatedEnemy))
        {
            translated = SentenceCase($"{defeatedEnemy} yenilince {openingLocation} açılır.");
            return true;
        }

        // Example: "return to the healer when your mana is low" gives "Manan azaldığında şifacıya
        // dön."
        match = MatchIfStartsWith(normalized, "return ", ReturnWhenResourceLowRegex());
        if (match.Success &&
            TryGetPersonDative(match.Groups[1].Value, out personWith) &&
            TryGetResourceNominative(match.Groups[2].Value, out restoredResource))
        {
            translated = SentenceCase($"{restoredResource} azaldığında {personWith} dön.");
            return true;
        }

        // The key is one run of letters or digits and is capitalized here directly, not through
        // FormatGameInputKey. Example: "press m to mark the watchers hill" gives "Gözcü Tepesi'ni
        // işaretlemek için M tuşuna bas." The earlier key-action template cannot take this text
        // because it allows at most two words after "to".
        match = MatchIfStartsWith(normalized, "press ", PressToMarkRegex());
        if (match.Success &&
            TryGetLandmarkAccusative(match.Groups[2].Value, out var markedLandmark))
        {
            var key = match.Groups[1].Value.Length == 1
                ? match.Groups[1].Value.ToUpperInvariant()
                : char.ToUpperInvariant(match.Groups[1].Value[0]) + match.Groups[1].Value[1..];
            translated = SentenceCase($"{markedLandmark} işaretlemek için {key} tuşuna bas.");
            return true;
        }

        translated = string.Empty;
        return false;
    }

    /// <summary>
    /// Runs the regex only when the text starts with the literal prefix; otherwise it returns
    /// Match.Empty, whose Success is false, so callers test Success the same way in both cases.
    /// </summary>
    private static Match MatchIfStartsWith(string value, string prefix, Regex regex) =>
        value.StartsWith(prefix, StringComparison.Ordinal) ? regex.Match(value) : Match.Empty;

    /// <summary>
    /// Upper-cases only the first character, with Turkish rules, and leaves the rest as it is; null
    /// or empty input is returned unchanged.
    /// </summary>
    private static string SentenceCase(string value) =>
        string.IsNullOrEmpty(value) ? value : TurkishTextInfo.ToUpper(value[..1]) + value[1..];

    /// <summary>
    /// The lookups from here down are exact, case-sensitive switches over lower-case English terms.
    /// Each returns the Turkish form in the case its template needs, or an empty string and false.
    /// This one gives a verbal-noun object: "storm" gives "fırtınanın dinmesini".
    /// </summary>
    private static bool TryGetWeatherToWaitFor(string term, out string translation)
    {
        translation = term switch
        {
            "storm" => "fırtınanın dinmesini",
            "thick fog" => "yoğun sisin dağılmasını",
            "snowfall" => "kar yağışının durmasını",
            "sandstorm" => "kum fırtınasının dinmesini",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative object of "geçmeden önce": "frozen river" gives "donmuş nehri".
    /// </summary>
    private static bool TryGetCrossingAccusative(string term, out string translation)
    {
        translation = term switch
        {
            "poison field" => "zehirli bölgeyi",
            "frozen river" => "donmuş nehri",
            "narrow pass" => "dar geçidi",
            "broken bridge" => "yıkık köprüyü",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative route for "kullanmalıyız": "cliff path" gives "uçurum patikasını".
    /// </summary>
    private static bool TryGetRouteAccusative(string term, out string translation)
    {
        translation = term switch
        {
            "mountain pass" => "dağ geçidini",
            "forest trail" => "orman yolunu",
            "cliff path" => "uçurum patikasını",
            "river road" => "nehir yolunu",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Nominative weather, the subject of "şiddetlenmeden". It has the same keys as
    /// TryGetWeatherToWaitFor but different forms.
    /// </summary>
    private static bool TryGetWeather(string term, out string translation)
    {
        translation = term switch
        {
            "storm" => "fırtına",
            "thick fog" => "yoğun sis",
            "snowfall" => "kar yağışı",
            "sandstorm" => "kum fırtınası",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative plural items, used as the object of "taşı" and "kullanma"; the keys and values
    /// are the same as in TryGetCollectible.
    /// </summary>
    private static bool TryGetItemAccusative(string term, out string translation)
    {
        translation = term switch
        {
            "moonstones" => "aytaşlarını",
            "supply crates" => "erzak sandıklarını",
            "frost shards" => "buz parçalarını",
            "silver coins" => "gümüş paraları",
            "ancient keys" => "kadim anahtarları",
            "healing herbs" => "şifalı otları",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Gives the singular form used after a number, because Turkish nouns stay singular after
    /// numerals: "moonstones" gives "aytaşı", so "5 moonstones" becomes "5 aytaşı".
    /// </summary>
    private static bool TryGetCountedNoun(string term, out string translation)
    {
        // Only the table lookup uses the normalized term; the fallback below works on the raw
        // term.
        var normalized = TextUtils.NormalizeForCache(term);
        translation = normalized switch
        {
            "moonstones" => "aytaşı",
            "supply crates" => "erzak sandığı",
            "frost shards" => "buz parçası",
            "silver coins" => "gümüş para",
            "ancient keys" => "kadim anahtar",
            "healing herbs" => "şifalı ot",
            "enemies" => "düşman",
            "bosses" => "boss",
            "slimes" => "slime",
            "monsters" => "canavar",
            "items" => "eşya",
            "rewards" => "ödül",
            "crates" => "sandık",
            "coins" => "para",
            "materials" => "malzeme",
            "keys" => "anahtar",
            "herbs" => "ot",
            "shards" => "parça",
            "stones" => "taş",
            "quests" => "görev",
            _ => string.Empty
        };
        if (translation.Length > 0)
            return true;

        // For nouns not in the list, this falls back to a word translation with a trailing plural
        // suffix removed. Any non-blank result counts as success, even if it is still English.
        // End punctuation is cut off first, since the caller puts the source's own after the verb.
        term = term[..^GetTrailingSentencePunctuation(term).Length];
        // Example through the fallback: "skills" is not in the switch, TranslateWords gives
        // "Yetenekler", and the plural ending is cut to leave "Yetenek".
        translation = RemoveTurkishPluralSuffix(term, TranslateWords(term));
        return !string.IsNullOrWhiteSpace(translation);
    }

    /// <summary>
    /// Strips a final "lar" or "ler" from the last Turkish word, but only when the source's last
    /// English word is in the tables. A plural that TranslateWords copied through untouched is
    /// therefore left alone. Turkish tokens use \p{L}, so letters like "ü" and "ı" stay inside
    /// words. Example: source "drops" with phrase "Ganimetler" gives "Ganimet".
    /// </summary>
    private static string RemoveTurkishPluralSuffix(string source, string phrase)
    {
        var sourceMatches = WordTokensRegex().Matches(source);
        if (sourceMatches.Count == 0 || !IsKnownWord(sourceMatches[^1].Value))
            return phrase;

        var phraseMatches = TurkishWordTokensRegex().Matches(phrase);
        if (phraseMatches.Count == 0)
            return phrase;

        var lastWord = phraseMatches[^1];
        var value = lastWord.Value;
        if (!value.EndsWith("lar", StringComparison.OrdinalIgnoreCase) &&
            !value.EndsWith("ler", StringComparison.OrdinalIgnoreCase))
        {
            return phrase;
        }

        // A word that is only the ending itself, such as "ler", is kept.
        if (value.Length <= 3)
            return phrase;

        // The cut is made at the word's position inside the phrase, so any text after the last
        // word stays where it was.
        var index = lastWord.Index + lastWord.Length - 3;
        return phrase.Remove(index, 3);
    }

    /// <summary>
    /// Returns the run of '.', '!' and '?' at the very end of the string, or an empty string.
    /// Example: "Go now?!" gives "?!" and "Wait..." gives "...". Any other character, such as '…'
    /// or a closing quote, stops the scan.
    /// </summary>
    private static string GetTrailingSentencePunctuation(string value)
    {
        var end = value.Length;
        while (end > 0 && value[end - 1] is '.' or '!' or '?')
        {
            end--;
        }

        return value[end..];
    }

    /// <summary>
    /// The source's end punctuation replaces whatever the translation ends with. If the source has
    /// none, the translation keeps its own, so dictionary entries that end in "." stay intact; a
    /// translation ending in "…" already stands for a source's "...".
    /// </summary>
    private static string PreserveTerminalSentencePunctuation(string source, string translated)
    {
        // Example: source "Claim all!" with translation "Tümünü al" gives "Tümünü al!", and source
        // "Open the map?" with "Haritayı aç." gives "Haritayı aç?".
        var punctuation = GetTrailingSentencePunctuation(source);
        if (punctuation.Length == 0 || (punctuation == "..." && translated.EndsWith('…')))
            return translated;

        var translatedPunctuation = GetTrailingSentencePunctuation(translated);
        var core = translatedPunctuation.Length == 0
            ? translated
            : translated[..^translatedPunctuation.Length];
        return core + punctuation;
    }

    /// <summary>
    /// Trims, then drops one leading "the", "an" or "a" in any case, as long as a space follows;
    /// only the first article is removed. Example: "The Old Harbor" gives "Old Harbor".
    /// </summary>
    private static string RemoveLeadingEnglishArticle(string phrase)
    {
        var text = phrase.Trim();
        if (text.StartsWith("the ", StringComparison.OrdinalIgnoreCase))
            return text[4..].TrimStart();
        if (text.StartsWith("an ", StringComparison.OrdinalIgnoreCase))
            return text[3..].TrimStart();
        if (text.StartsWith("a ", StringComparison.OrdinalIgnoreCase))
            return text[2..].TrimStart();
        return text;
    }

    /// <summary>
    /// Dative destination used by the move template and by "go to": "storage chest" gives "depo
    /// sandığına".
    /// </summary>
    private static bool TryGetDestination(string term, out string translation)
    {
        translation = term switch
        {
            "supply cart" => "erzak arabasına",
            "storage chest" => "depo sandığına",
            "camp vault" => "kamp kasasına",
            "merchants pack" => "tüccarın çantasına",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Status names placed before "etkisindeyken": "poison" gives "zehir".
    /// </summary>
    private static bool TryGetStatus(string term, out string translation)
    {
        translation = term switch
        {
            "frostbite" => "donma",
            "silence" => "sessizlik",
            "poison" => "zehir",
            "weakness" => "zayıflık",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Potion names for the restore template: "stamina tonic" gives "dayanıklılık toniği".
    /// </summary>
    private static bool TryGetPotion(string term, out string translation)
    {
        translation = term switch
        {
            "healing potion" => "şifa iksiri",
            "mana draught" => "mana iksiri",
            "stamina tonic" => "dayanıklılık toniği",
            "bitter remedy" => "acı ilacı",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative possessed resource: "health" gives "canını". TryGetResourceNominative has the
    /// subject forms of the same keys.
    /// </summary>
    private static bool TryGetResource(string term, out string translation)
    {
        translation = term switch
        {
            "health" => "canını",
            "mana" => "mananı",
            "stamina" => "dayanıklılığını",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Subject form placed before "azaldığında": "mana" gives "manan".
    /// </summary>
    private static bool TryGetResourceNominative(string term, out string translation)
    {
        translation = term switch
        {
            "health" => "canın",
            "mana" => "manan",
            "stamina" => "dayanıklılığın",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Comitative forms placed before "konuş": "captain" gives "kaptanla".
    /// </summary>
    private static bool TryGetPersonWith(string term, out string translation)
    {
        translation = term switch
        {
            "archivist" => "arşivciyle",
            "scout" => "izciyle",
            "healer" => "şifacıyla",
            "blacksmith" => "demirciyle",
            "captain" => "kaptanla",
            "village elder" => "köy büyüğüyle",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Capitalized nominative names, used as a sentence subject and by TranslateWords for "talk to"
    /// targets: "village elder" gives "Köy büyüğü".
    /// </summary>
    private static bool TryGetPerson(string term, out string translation)
    {
        translation = term switch
        {
            "archivist" => "Arşivci",
            "scout" => "İzci",
            "healer" => "Şifacı",
            "blacksmith" => "Demirci",
            "captain" => "Kaptan",
            "village elder" => "Köy büyüğü",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Dative forms used before "dön" and in "go to": "healer" gives "şifacıya".
    /// </summary>
    private static bool TryGetPersonDative(string term, out string translation)
    {
        translation = term switch
        {
            "archivist" => "arşivciye",
            "scout" => "izciye",
            "healer" => "şifacıya",
            "blacksmith" => "demirciye",
            "captain" => "kaptana",
            "village elder" => "köy büyüğüne",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Dative locations, reached only from the "go to" branch of TranslateWords.
    /// </summary>
    private static bool TryGetLocationDative(string term, out string translation)
    {
        translation = term switch
        {
            "north gate" => "kuzey kapısına",
            "lower vault" => "alt kasaya",
            "eastern passage" => "doğu geçidine",
            "ancient shrine" => "kadim tapınağa",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Dative landmarks for "go to". The landmark tables share their keys and differ only in case
    /// ending.
    /// </summary>
    private static bool TryGetLandmarkDative(string term, out string translation)
    {
        translation = term switch
        {
            "old harbor" => "eski limana",
            "north tower" => "kuzey kulesine",
            "broken bridge" => "yıkık köprüye",
            "quiet fountain" => "sessiz çeşmeye",
            "ruined temple" => "yıkık tapınağa",
            "watchers hill" => "Gözcü Tepesi'ne",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Quest names placed before "görevi" or "hakkında"; shared by the unavailable-until and
    /// talk-about templates.
    /// </summary>
    private static bool TryGetObjective(string term, out string translation)
    {
        translation = term switch
        {
            "missing scout" => "kayıp izci",
            "lost shipment" => "kayıp sevkiyat",
            "ancient seal" => "kadim mühür",
            "village defense" => "köy savunması",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Mechanic names placed before "özelliği".
    /// </summary>
    private static bool TryGetMechanic(string term, out string translation)
    {
        translation = term switch
        {
            "fast travel" => "hızlı seyahat",
            "party revive" => "takım arkadaşını diriltme",
            "weapon upgrade" => "silah geliştirme",
            "night vision" => "gece görüşü",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative collectibles for the left-beside and find-near templates; the entries are the
    /// same as in TryGetItemAccusative.
    /// </summary>
    private static bool TryGetCollectible(string term, out string translation)
    {
        translation = term switch
        {
            "moonstones" => "aytaşlarını",
            "supply crates" => "erzak sandıklarını",
            "frost shards" => "buz parçalarını",
            "silver coins" => "gümüş paraları",
            "ancient keys" => "kadim anahtarları",
            "healing herbs" => "şifalı otları",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Genitive landmarks, followed by "yanına" or "yakınında": "old harbor" gives "eski limanın".
    /// </summary>
    private static bool TryGetLandmarkGenitive(string term, out string translation)
    {
        translation = term switch
        {
            "old harbor" => "eski limanın",
            "north tower" => "kuzey kulesinin",
            "broken bridge" => "yıkık köprünün",
            "quiet fountain" => "sessiz çeşmenin",
            "ruined temple" => "yıkık tapınağın",
            "watchers hill" => "Gözcü Tepesi'nin",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Weapon names are capitalized because they open the translated sentence before a comma.
    /// </summary>
    private static bool TryGetWeapon(string term, out string translation)
    {
        translation = term switch
        {
            "hunting bow" => "Av yayı",
            "silver sword" => "Gümüş kılıç",
            "iron hammer" => "Demir çekiç",
            "frost staff" => "Buz asası",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Dative enemies, the object of "karşı".
    /// </summary>
    private static bool TryGetEnemyDative(string term, out string translation)
    {
        translation = term switch
        {
            "frost giant" => "buz devine",
            "stone guardian" => "taş muhafıza",
            "bandit captain" => "haydut kaptana",
            "shadow wolf" => "gölge kurduna",
            "swamp creature" => "bataklık yaratığına",
            "iron golem" => "demir goleme",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Nominative enemies, the subject of "dönmeden" and "yenilince".
    /// </summary>
    private static bool TryGetEnemyNominative(string term, out string translation)
    {
        translation = term switch
        {
            "frost giant" => "buz devi",
            "stone guardian" => "taş muhafız",
            "bandit captain" => "haydut kaptan",
            "shadow wolf" => "gölge kurdu",
            "swamp creature" => "bataklık yaratığı",
            "iron golem" => "demir golem",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Nominative locations, the subject of "açılır"; TryGetLocationDative has the same keys in
    /// dative.
    /// </summary>
    private static bool TryGetLocation(string term, out string translation)
    {
        translation = term switch
        {
            "north gate" => "kuzey kapısı",
            "lower vault" => "alt kasa",
            "eastern passage" => "doğu geçidi",
            "ancient shrine" => "kadim tapınak",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Accusative landmarks, the object of "işaretlemek".
    /// </summary>
    private static bool TryGetLandmarkAccusative(string term, out string translation)
    {
        translation = term switch
        {
            "old harbor" => "eski limanı",
            "north tower" => "kuzey kulesini",
            "broken bridge" => "yıkık köprüyü",
            "quiet fountain" => "sessiz çeşmeyi",
            "ruined temple" => "yıkık tapınağı",
            "watchers hill" => "Gözcü Tepesi'ni",
            _ => string.Empty
        };
        return translation.Length > 0;
    }

    /// <summary>
    /// Last-resort translator. It first recognizes a few command shapes with a count or a target,
    /// then replaces every ASCII word with its table entry. It is called by TryTranslateKnown,
    /// TranslateAsync and TryGetCountedNoun, and calls itself for the action part of "press X to
    /// Y". It always returns text, the source when the word pass leaves nothing.
    /// </summary>
    private static string TranslateWords(string source)
    {
        var text = WhitespaceRegex().Replace(source, " ").Trim();
        // Example: "Reach level 40" gives "40. seviyeye ulaş"; the number must be the last thing
        // in the text.
        var levelMatch = ReachLevelRegex().Match(text);
        if (levelMatch.Success)
            return $"{levelMatch.Groups[1].Value}. seviyeye ulaş";

        // Example: "Defeat 3 enemies" gives "3 düşman yen". Any end punctuation of the whole text
        // is appended after the verb.
        var defeatMatch = DefeatCountRegex().Match(text);
        if (defeatMatch.Success && TryGetCountedNoun(defeatMatch.Groups[2].Value, out var translatedNoun))
            return $"{defeatMatch.Groups[1].Value} {translatedNoun} yen{GetTrailingSentencePunctuation(text)}";

        // Example: "Collect 10 coins" gives "10 para topla".
        var collectMatch = CollectCountRegex().Match(text);
        if (collectMatch.Success && TryGetCountedNoun(collectMatch.Groups[2].Value, out translatedNoun))
            return $"{collectMatch.Groups[1].Value} {translatedNoun} topla{GetTrailingSentencePunctuation(text)}";

        // Example: "Talk to the captain." gives "Kaptan ile konuş.". The "." is cut from the
        // target, the article dropped and "captain" found in the person table. A target not in
        // that table keeps its original text.
        var talkMatch = TalkToRegex().Match(text);
        if (talkMatch.Success)
        {
            var punctuation = GetTrailingSentencePunctuation(text);
            // Slicing with ^0 when there is no punctuation keeps the whole capture.
            var target = RemoveLeadingEnglishArticle(
                talkMatch.Groups[1].Value[..^punctuation.Length]);
            var translatedTarget = TryGetPerson(target.ToLowerInvariant(), out var translatedPerson)
                ? translatedPerson
                : target;
            return $"{translatedTarget} ile konuş{punctuation}";
        }

        // Example: "Go to the north gate" gives "kuzey kapısına git". A target found in none of
        // the dative tables becomes "<target> bölgesine git".
        var goMatch = GoToRegex().Match(text);
        if (goMatch.Success)
        {
            var punctuation = GetTrailingSentencePunctuation(text);
            var destination = RemoveLeadingEnglishArticle(
                goMatch.Groups[1].Value[..^punctuation.Length]);
            // The dative tables have lower-case keys, so they are searched with the normalized
            // target. They are tried in this order and the first hit wins.
            var normalizedDestination = TextUtils.NormalizeForCache(destination);
            if (TryGetDestination(normalizedDestination, out var translatedDestination) ||
                TryGetPersonDative(normalizedDestination, out translatedDestination) ||
                TryGetLocationDative(normalizedDestination, out translatedDestination) ||
                TryGetLandmarkDative(normalizedDestination, out translatedDestination))
            {
                return $"{translatedDestination} git{punctuation}";
            }

            return $"{destination} bölgesine git{punctuation}";
        }

        // Example: "Press X to jump" gives "Zıpla için X tuşuna bas". The key text is kept as
        // typed, and the action goes through this method again.
        var pressMatch = PressToRegex().Match(text);
        if (pressMatch.Success)
            return $"{TranslateWords(pressMatch.Groups[2].Value)} için {pressMatch.Groups[1].Value} tuşuna bas";

        // Word pass over the original source, not the collapsed text. An exact table hit comes
        // first; then, for a word ending in 's', the singular's entry is taken from Words only.
        // Unknown words stay in English. Example: "Open the players menu" becomes "Aç  Oyuncu
        // Menü" before spaces are collapsed.
        var translated = WordTokensRegex().Replace(source, match =>
        {
            var word = match.Value;
            if (Words.TryGetValue(word, out var mapped) || ExtendedWords.TryGetValue(word, out mapped))
                return mapped;
            if (word.EndsWith("s", StringComparison.OrdinalIgnoreCase) &&
                Words.TryGetValue(word[..^1], out mapped))
                return mapped;
            return word;
        });

        // Collapsing again removes the double spaces left where "the" or "to" became empty. If
        // everything vanished, as with the source "the", the source itself is returned.
        translated = WhitespaceRegex().Replace(translated, " ").Trim();
        return string.IsNullOrWhiteSpace(translated) ? source : translated;
    }

    /// <summary>
    /// English word tokens are ASCII letters with at most one apostrophe part, so "captain's" is
    /// one token; digits and non-ASCII letters are never part of a token.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]+(?:'[A-Za-z]+)?")]
    private static partial Regex WordTokensRegex();

    /// <summary>
    /// Unicode letter tokens for Turkish output, allowing a straight or curly apostrophe part, so
    /// "Tepesi'ne" stays one word.
    /// </summary>
    [GeneratedRegex(@"[\p{L}]+(?:['’][\p{L}]+)?", RegexOptions.CultureInvariant)]
    private static partial Regex TurkishWordTokensRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Matches the whole string and ignores case; the digits must end the text.
    /// </summary>
    [GeneratedRegex(@"^reach\s+level\s+(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ReachLevelRegex();

    /// <summary>
    /// Group 1 is the verb and group 2 the whole binding, modifiers included. The pattern is
    /// anchored, so nothing may follow "interact".
    /// </summary>
    [GeneratedRegex(@"^(press|hold)\s+((?:" + GameInputBindingPattern + @"))\s+to\s+interact$", RegexOptions.CultureInvariant)]
    private static partial Regex InteractPromptRegex();

    /// <summary>
    /// Group 3 allows one or two action words; a longer action makes the whole match fail.
    /// </summary>
    [GeneratedRegex(@"^(press|hold|tap|use)\s+((?:" + GameInputBindingPattern + @"))\s+to\s+([a-z]+(?:\s+[a-z]+)?)$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyActionPromptRegex();

    [GeneratedRegex(@"^(press|hold|tap|use)\s+((?:" + GameInputBindingPattern + @"))$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPromptRegex();

    [GeneratedRegex(@"^upgrade rv to level (\d{1,3})$")]
    private static partial Regex UpgradeRvRegex();

    [GeneratedRegex(@"^farmland level (\d{1,2})$")]
    private static partial Regex FarmlandLevelRegex();

    [GeneratedRegex(@"^owned\s*(\d{1,5})$")]
    private static partial Regex OwnedCountRegex();

    [GeneratedRegex(@"^growing\s*(\d{1,3})m\s*(\d{1,2})s$")]
    private static partial Regex GrowingTimerRegex();

    /// <summary>
    /// The sentence patterns from here to PressToMarkRegex are case-sensitive, use single literal
    /// spaces and capture without trimming, so they match only text already normalized the way
    /// callers pass it.
    /// </summary>
    [GeneratedRegex(@"^the (.+?) is unavailable until you complete the (.+)$")]
    private static partial Regex UnavailableUntilQuestRegex();

    [GeneratedRegex(@"^wait until the (.+?) passes before crossing the (.+)$")]
    private static partial Regex WaitForWeatherRegex();

    [GeneratedRegex(@"^we should take the (.+?) before the (.+?) gets worse$")]
    private static partial Regex TakeRouteBeforeWeatherRegex();

    [GeneratedRegex(@"^move the (.+?) to the (.+?) before the timer ends$")]
    private static partial Regex MoveItemBeforeTimerRegex();

    [GeneratedRegex(@"^do not use the (.+?) while (.+?) is active$")]
    private static partial Regex DoNotUseDuringActiveRegex();

    [GeneratedRegex(@"^use a (.+?) to restore your (.+)$")]
    private static partial Regex UsePotionToRestoreRegex();

    [GeneratedRegex(@"^talk to the (.+?) about the (.+)$")]
    private static partial Regex TalkToPersonAboutQuestRegex();

    [GeneratedRegex(@"^the (.+?) left (.+?) beside the (.+)$")]
    private static partial Regex PersonLeftItemRegex();

    [GeneratedRegex(@"^your (.+?) deals extra damage against the (.+)$")]
    private static partial Regex WeaponDamageAgainstRegex();

    [GeneratedRegex(@"^find the (.+?) near the (.+)$")]
    private static partial Regex FindItemNearLandmarkRegex();

    /// <summary>
    /// The count is limited to three digits, unlike CollectCountRegex below.
    /// </summary>
    [GeneratedRegex(@"^collect (\d{1,3}) (.+?) before the (.+?) returns$")]
    private static partial Regex CollectBeforeEnemyReturnsRegex();

    [GeneratedRegex(@"^the (.+?) opens after you defeat the (.+)$")]
    private static partial Regex LocationOpensAfterDefeatRegex();

    [GeneratedRegex(@"^return to the (.+?) when your (.+?) is low$")]
    private static partial Regex ReturnWhenResourceLowRegex();

    /// <summary>
    /// The key is one run of lower-case letters or digits, so multi-word keys like "left shift" do
    /// not match.
    /// </summary>
    [GeneratedRegex(@"^press ([a-z0-9]+) to mark the (.+)$")]
    private static partial Regex PressToMarkRegex();

    /// <summary>
    /// This pattern and the three after it ignore case and accept any whitespace, because
    /// TranslateWords runs them on raw text that has only had its whitespace collapsed.
    /// </summary>
    [GeneratedRegex(@"^defeat\s+(\d+)\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex DefeatCountRegex();

    [GeneratedRegex(@"^collect\s+(\d+)\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex CollectCountRegex();

    [GeneratedRegex(@"^talk\s+to\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex TalkToRegex();

    [GeneratedRegex(@"^go\s+to\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex GoToRegex();

    /// <summary>
    /// The lazy key group stops at the first " to ", so "press ctrl to open map" gives key "ctrl"
    /// and action "open map".
    /// </summary>
    [GeneratedRegex(@"^press\s+(.+?)\s+to\s+(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex PressToRegex();
}
