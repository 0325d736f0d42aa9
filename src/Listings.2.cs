/*
 * Turns live game state into Listing rows for five kinds of notice: apartments for sale, side
 * jobs, the player's own flats, open job vacancies and lost-and-found items. Each row carries a
 * one-line summary, a details text, and optional map, photo, print and action callbacks. Each
 * builder reads the game's singletons inside one try block and returns what it has collected,
 * sorted by its Line text; jobs are sorted by status first. The action lambdas (Buy, Sell,
 * SetHome, Accept, PinNotice) run later, when a button is pressed. So they check the game state
 * again and return a message for the player. Pretty, Trait, Clock and DiskName turn the game's
 * identifiers and numbers into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDLorradexslist
{
    // Builds the listings for each kind of notice. Every read is wrapped so one missing API member is logged instead of
    // throwing, and the list built so far is still returned.
    internal static class Listings
    {
        /// <summary>
        /// Read again on every use. Falls back to "$" when the controls instance or its currency
        /// field is null.
        /// </summary>
        static string Cur { get { return CityControls.Instance?.cityCurrency ?? "$"; } }

        /// <summary>
        /// One row per address on the game's for-sale list. The list is empty when the controller
        /// or its list is missing.
        /// </summary>
        internal static List<Listing> Apartments()
        {
            var L = new List<Listing>();
            try
            {
                var gc = GameplayController.Instance;
                if (gc?.forSale == null) return L;
                var list = gc.forSale;
                foreach (var a in list)
                {
                    if (a == null) continue;
                    // This per-entry local is what the Print and Act lambdas capture, and those
                    // lambdas run after the loop has finished.
                    var addr = a;
                    // The price is taken once for the row text. Buy reads it again at click time,
                    // so the amount charged is the price at that moment.
                    int price = addr.GetPrice(false);
                    L.Add(new Listing
                    {
                        Line = addr.name + "  " + Cur + price,
                        Price = price,
                        Building = addr.building?.name ?? "",
                        Details = "FOR SALE: " + addr.name + "\n" + addr.building?.name + ", " + addr.district?.name +
                                  "\n" + Rooms(addr) + "\nAsking " + Cur + price,
                        Map = addr,
                        Photo = addr,
                        Print = c => Printer.Out(c, InteriorControls.Instance?.saleNote, null, Interactable.PassedVarType.addressID, addr.id, "For-sale note for " + addr.name),
                        ActLabel = "Buy",
                        Act = () => Buy(addr),
                    });
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] apartments failed: " + e.Message); }
            // Sorted by Line, which starts with the address name, so the order is alphabetical and
            // not by price.
            return L.OrderBy(l => l.Line).ToList();
        }

        // Takes the price out of your wallet and hands the residence over by the game's own purchase call.
        static string Buy(NewAddress addr)
        {
            // The listing may be stale by the time it is clicked. Each condition is checked in
            // turn, and the first one that fails returns a message without changing anything.
            var gc = GameplayController.Instance;
            int price = addr.GetPrice(false);
            if (!gc.forSale.Contains(addr)) return addr.name + " is no longer for sale.";
            if (addr.residence == null) return addr.name + " cannot be bought from here.";
            // With a price of 500 and money of 300, this returns "You need $500 ... You have
            // $300." and nothing is charged.
            if (gc.money < price) return "You need " + Cur + price + " for " + addr.name + ". You have " + Cur + gc.money + ".";
            // The negative amount takes the money first, and only then is the residence handed
            // over.
            gc.AddMoney(-price, true, "Property purchase");
            PlayerApartmentController.Instance.BuyNewResidence(addr.residence, false);
            return "SOLD! " + addr.name + " is yours.";
        }

        /// <summary>
        /// Counts the rooms that are neither null nor flagged isNullRoom. Floor 3 with four such
        /// rooms gives "Floor 3, 4 rooms."; a floor of 0 or less reads as ground floor or basement,
        /// and a null floor leaves that part out.
        /// </summary>
        static string Rooms(NewAddress a)
        {
            int rooms = 0;
            if (a.rooms != null)
                foreach (var r in a.rooms) if (r != null && !r.isNullRoom) rooms++;
            string floor = a.floor == null ? "" : (a.floor.floor <= 0 ? "Ground floor or basement, " : "Floor " + a.floor.floor + ", ");
            return floor + rooms + " rooms.";
        }

        /// <summary>
        /// Each row is paired with a status rank so the list can be grouped by status before it is
        /// sorted by text.
        /// </summary>
        internal static List<Listing> Jobs()
        {
            var rows = new List<(int, Listing)>();
            try
            {
                var jc = SideJobController.Instance;
                if (jc?.allJobsDictionary == null) return new List<Listing>();
                foreach (var kv in jc.allJobsDictionary)
                {
                    var j = kv.Value;
                    if (j == null) continue;
                    string kind = Pretty(j.preset?.name ?? "Job");
                    string at = j.post?.node?.gameLocation?.name ?? "";
                    int order; string status;
                    // The tests go in priority order, so a failed job reads "failed" even if it
                    // was accepted. Only a job that is not failed, not ended, not accepted and on
                    // its post counts as open (rank 0).
                    if (j.failed) { order = 4; status = "failed"; }
                    else if (j.state == SideJob.JobState.ended) { order = 3; status = "ended"; }
                    else if (j.accepted) { order = 1; status = "taken"; }
                    else if (j.state != SideJob.JobState.onPost) { order = 2; status = "not posted yet"; }
                    else { order = 0; status = "open"; }
                    // Two config toggles hide not-yet-posted jobs and finished jobs (ended or
                    // failed).
                    if (order == 2 && !Plugin.ShowNotPosted.Value) continue;
                    if (order >= 3 && !Plugin.ShowEnded.Value) continue;
                    // The job gets its own local so the lambdas below capture this job and not the
                    // loop variable.
                    SideJob job = j; bool open = order == 0;
                    var notice = job.post?.node?.gameLocation;
                    // With convenient mode on an open job is accepted from here; otherwise its notice is pinned to the case board.
                    string actNoun = !open ? "" : Plugin.Convenient ? "Accept"
                        : notice != null ? "Pin" : "";
                    // Closed jobs get no action. In non-convenient mode a job with no notice
                    // location also gets none, so the button label stays empty too.
                    System.Func<string> act = !open ? null
                        : Plugin.Convenient ? (System.Func<string>)(() => Accept(job, kind))
                        : notice != null ? (System.Func<string>)(() => PinNotice(notice, kind))
                        : null;
                    // The notice on the wall is what the printer copies.
                    System.Func<ComputerController, string> print = !open || job.post?.preset == null ? null : (System.Func<ComputerController, string>)(c => Printer.Copy(c, job.post, "Copy of the " + kind + " notice"));
                    // Price is the reward rounded to a whole number, so it can be compared with
                    // the other lists.
                    rows.Add((order, new Listing
                    {
                        ActLabel = actNoun,
                        Act = act,
                        Print = print,
                        Map = job.post?.node?.gameLocation,
                        Line = kind + "  " + Cur + j.reward + "  [" + status + "]",
                        Price = Mathf.RoundToInt(j.reward),
                        Details = "JOB: " + kind + "\nPays " + Cur + j.reward + ". Status: " + status + ".\n" +
                                  (at.Length > 0 ? "Notice at " + at + "." + (open && !Plugin.Convenient ? " Read it there, then call or meet the poster as it says." : "") : "No notice posted yet.") + Extra(job),
                    }));
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] jobs failed: " + e.Message); }
            // Open jobs come first, then taken, not posted, ended and failed. Jobs with the same
            // status are sorted by Line.
            return rows.OrderBy(x => x.Item1).ThenBy(x => x.Item2.Line).Select(x => x.Item2).ToList();
        }

        // Pins the job's notice to the case board, so it can be read there and the poster met.
        static string PinNotice(NewGameLocation notice, string kind)
        {
            // PinToCase returns extra text for the message. When it is empty, " Pinned." is used
            // in its place.
            string where = LorradexApp.PinToCase(notice);
            return kind + ": notice at " + notice.name + "." + (where.Length > 0 ? where : " Pinned.") + " Read it there, then call or meet the poster.";
        }

        static string Accept(SideJob j, string kind)
        {
            // Checked again because the job may have been taken or pulled off its post after the
            // list was built.
            if (j.accepted || j.state != SideJob.JobState.onPost) return kind + " is no longer open.";
            j.AcceptJob();
            return "ACCEPTED: " + kind + ". It is on your case board.";
        }

        // The flats you own, each with a sale and a set-as-home action; the current home can be neither.
        internal static List<Listing> Mine()
        {
            // Each owned flat gets a Sell action and, in the print slot, a Set as home action. The
            // current home gets neither.
            var L = new List<Listing>();
            try
            {
                var p = Player.Instance;
                if (p?.apartmentsOwned == null) return L;
                // The sale share is clamped to 0..1. A share of 0.6 on a price of 1000 pays 600; a
                // setting above 1 pays the full price and never more.
                float share = Mathf.Clamp(Plugin.SellShare.Value, 0f, 1f);
                var owned = p.apartmentsOwned;
                foreach (var o in owned)
                {
                    if (o == null) continue;
                    var addr = o;
                    // Homes are matched by their native Pointer, not by managed reference, because
                    // two Il2Cpp wrappers can refer to the same game object.
                    bool home = p.home != null && p.home.Pointer == addr.Pointer;
                    // The payout is fixed here and captured by the Sell lambda, so the sale pays
                    // what the row showed.
                    int pay = Mathf.RoundToInt(addr.GetPrice(false) * share);
                    // The print slot is reused for Set as home. PrintRedraws asks for the list to
                    // be rebuilt afterwards, because the home marker moves.
                    L.Add(new Listing
                    {
                        Line = addr.name + (home ? "  [home]" : "  " + Cur + pay),
                        Price = pay,
                        Building = addr.building?.name ?? "",
                        Details = home
                            ? addr.name + "\nThis is your current home, so it cannot be sold. Pick another of your apartments and press Set as home first."
                            : addr.name + "\n" + addr.building?.name + ", " + addr.district?.name + "\n" +
                              "Sells for " + Cur + pay + " (" + Mathf.RoundToInt(share * 100) + "% of the price)." +
                              "\nAnything you left there stays with it.",
                        ActLabel = home ? "" : "Sell",
                        Act = home ? null : (System.Func<string>)(() => Sell(addr, pay)),
                        Print = home ? null : (System.Func<ComputerController, string>)(_ => SetHome(addr)),
                        PrintLabel = "Set as home",
                        PrintRedraws = true,
                        Map = addr,
                        Photo = addr,
                    });
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] my apartments failed: " + e.Message); }
            return L.OrderBy(l => l.Line).ToList();
        }

        // Moves your home to another of your apartments by the game's own setter. The flat you leave is put back on your
        // list of apartments, so it can be sold or chosen again afterwards.
        static string SetHome(NewAddress addr)
        {
            // Without a player or a residence there is nothing to assign.
            var p = Player.Instance;
            if (p == null || addr.residence == null) return addr.name + " cannot be your home.";
            var prev = p.home;
            p.SetResidence(addr.residence, false);
            // The old home is added back to the owned list only if it exists, differs from the new
            // home and is not already there, so no duplicate entry appears.
            if (prev != null && prev.Pointer != addr.Pointer && !p.apartmentsOwned.Contains(prev)) p.apartmentsOwned.Add(prev);
            // Whether the setter worked is read back from p.home, not assumed.
            bool took = p.home != null && p.home.Pointer == addr.Pointer;
            Plugin.L.LogInfo("[KL] set as home " + addr.name + ": " + (took ? "done" : "did not take") + ", old home " + prev?.name);
            return took ? addr.name + " is now your home." + (prev != null && prev.Pointer != addr.Pointer ? " You can sell " + prev.name + " now." : "")
                        : "Could not move your home to " + addr.name + ".";
        }

        // Gives up ownership and the keys, tries to put the flat back on the market and pays out the share.
        static string Sell(NewAddress addr, int pay)
        {
            // Nothing is changed when the flat is the current home or no longer owned.
            var p = Player.Instance; var gc = GameplayController.Instance;
            if (p.home != null && p.home.Pointer == addr.Pointer) return "You cannot sell your current home.";
            if (!p.apartmentsOwned.Contains(addr)) return addr.name + " is not yours.";
            // The ownership list, the owner and inhabitant records and the keys are cleared one
            // after another. Each record is only touched when the player is actually on it.
            p.apartmentsOwned.Remove(addr);
            if (addr.owners != null && addr.owners.Contains(p)) addr.RemoveOwner(p);
            if (addr.inhabitants != null && addr.inhabitants.Contains(p)) addr.RemoveInhabitant(p);
            // Drops the keys to every entrance.
            if (addr.entrances != null)
                foreach (var e in addr.entrances) if (e?.door != null) p.RemoveFromKeyring(e.door);
            // The flat is put back on the market before the payout. The payout happens whether or
            // not the listing worked; only the message changes.
            bool listed = ListForSale(addr, gc);
            gc.AddMoney(pay, true, "Property sale");
            return "SOLD " + addr.name + " for " + Cur + pay + "." + (listed ? " It is back on the market." : "");
        }

        // Puts a residence back on the city's for-sale list by running the game's own for-sale check with sale enabled.
        static bool ListForSale(NewAddress addr, GameplayController gc)
        {
            // A flat already on the list needs no check and counts as listed.
            if (gc.forSale.Contains(addr)) return true;
            var res = addr.residence; var preset = res?.preset;
            // Any CitizenBehaviour instance will do; UpdateForSale is called on it. Without a
            // residence, a preset or such an instance, nothing is attempted.
            var cb = UnityEngine.Object.FindObjectOfType<CitizenBehaviour>();
            if (res == null || preset == null || cb == null) return false;
            // A copy of the shared preset stands in during the check, so the original is never changed.
            var probe = UnityEngine.Object.Instantiate(preset);
            // Only the copy has sale switched on, and only this residence points at it during the
            // call.
            probe.enableForSale = true;
            res.preset = probe;
            // The finally block puts the original preset back and destroys the copy, even if
            // UpdateForSale throws.
            try { cb.UpdateForSale(); } finally { res.preset = preset; UnityEngine.Object.Destroy(probe); }
            // Success is judged by whether the address ended up on the for-sale list.
            bool on = gc.forSale.Contains(addr);
            Plugin.L.LogInfo("[KL] " + addr.name + " " + (on ? "listed for sale" : "not listed for sale"));
            return on;
        }

        /// <summary>
        /// Adds the sync disk reward when there is one. In convenient mode it also adds the target
        /// leads, and the leads are skipped when they come back empty.
        /// </summary>
        static string Extra(SideJob j)
        {
            string s = "";
            if (!string.IsNullOrEmpty(j.rewardSyncDisk)) s += "\nPlus a sync disk: " + DiskName(j.rewardSyncDisk) + ".";
            if (Plugin.Convenient) { string l = Leads(j); if (l.Length > 0) s += "\n" + l; }
            return s;
        }

        // What the job knows about its target, as short phrases built from the citizen's own data. A key with no phrase
        // of its own, or one whose read fails, is shown by its name.
        internal static string Leads(SideJob j)
        {
            // Returns an empty string when there is no target or no lead keys.
            var purp = j.purp;
            if (purp == null || j.leadKeys == null || j.leadKeys.Count == 0) return "";
            var d = purp.descriptors;
            var L = new List<string>();
            foreach (var k in j.leadKeys)
            {
                string s = null;
                try
                {
                    switch (k)
                    {
                    case Evidence.DataKey.gender: s = purp.gender.ToString(); break;
                    // The age is rounded to the nearest five: 37 gives 7.4×5, shown as "about 35";
                    // 38 gives 8×5, shown as "about 40".
                    case Evidence.DataKey.age: s = "about " + ((Mathf.RoundToInt(purp.GetAge() / 5f)) * 5) + " years old"; break;
                    case Evidence.DataKey.ageGroup: s = Trait(purp.GetAgeGroup().ToString()).ToLowerInvariant(); break;
                    case Evidence.DataKey.height: case Evidence.DataKey.inferredHeight: s = d == null ? null : Trait(d.height.ToString()) + " height"; break;
                    case Evidence.DataKey.build: s = d == null ? null : Trait(d.build.ToString()) + " build"; break;
                    case Evidence.DataKey.eyeColour: s = d == null ? null : Trait(d.eyeColour.ToString()) + " eyes"; break;
                    case Evidence.DataKey.hairStyle: s = d == null ? null : Trait(d.hairType.ToString()) + " " + Trait(d.hairColourCategory.ToString()) + " hair"; break;
                    case Evidence.DataKey.shoeSize: case Evidence.DataKey.inferredShoeSize: s = d == null ? null : "shoe size " + d.shoeSize; break;
                    case Evidence.DataKey.bloodType: s = "blood " + Trait(purp.bloodType.ToString()); break;
                    // Only the first letter is given, so the full name is not shown.
                    case Evidence.DataKey.firstName: s = string.IsNullOrEmpty(purp.firstName) ? null : "first name starts with " + purp.firstName[0]; break;
                    case Evidence.DataKey.fullName: s = purp.GetCitizenName(); break;
                    case Evidence.DataKey.name: s = purp.GetCitizenName(); break;
                    // A broken chain yields null here, and the null check below skips the lead.
                    case Evidence.DataKey.homeLocation: var hb = purp.home?.building?.name; s = hb != null ? "lives in " + hb : null; break;
                    case Evidence.DataKey.employer: var wc = purp.job?.employer?.name; s = wc != null ? "works at " + wc : null; break;
                    case Evidence.DataKey.job: var tb = purp.job?.preset?.name; s = tb != null ? "works as " + Pretty(tb).ToLowerInvariant() : null; break;
                    default: s = Pretty(k.ToString()).ToLowerInvariant(); break;
                    }
                }
                catch { s = Pretty(k.ToString()).ToLowerInvariant(); }
                // Blank phrases are dropped, and so are repeats. For example, fullName and name
                // give the same text, and height and inferredHeight can too, so it appears once.
                if (!string.IsNullOrWhiteSpace(s) && !L.Contains(s)) L.Add(s);
            }
            return L.Count == 0 ? "" : "Target: " + string.Join(", ", L) + ".";
        }

        // The game's enum words into ordinary prose.
        static string Trait(string v)
        {
            // Known enum words map to prose, and any other value passes through.
            switch (v)
            {
            case "veryShort": return "very short";
            case "hShort": return "short";
            case "hAverage": return "average";
            case "veryTall": return "very tall";
            case "shortHair": return "short";
            case "longHair": return "long";
            case "bald": return "bald";
            case "youngAdult": return "young adult";
            case "Apos": return "A+"; case "Aneg": return "A-"; case "Bpos": return "B+"; case "Bneg": return "B-";
            case "Opos": return "O+"; case "Oneg": return "O-"; case "ABpos": return "AB+"; case "ABneg": return "AB-";
            }
            // Strips a trailing "Eyes", so a value like "greyEyes" becomes "grey". Anything else
            // is returned unchanged.
            return v.EndsWith("Eyes") ? v.Substring(0, v.Length - 4) : v;
        }

        /// <summary>
        /// One row for each unfilled position in each company's roster.
        /// </summary>
        internal static List<Listing> Help()
        {
            var L = new List<Listing>();
            try
            {
                var dir = CityData.Instance?.companyDirectory;
                if (dir == null) return L;
                foreach (var c in dir)
                {
                    if (c?.companyRoster == null) continue;
                    // Counts the filled positions for the note on each vacancy.
                    int filled = 0, total = 0;
                    // Null roster slots count neither as filled nor in the total.
                    foreach (var o in c.companyRoster) { if (o == null) continue; total++; if (o.employee != null) filled++; }
                    // Built once per company and added to every vacancy of that company.
                    string understaffed = "\nShort-staffed: " + filled + " of " + total + " positions filled, so fewer eyes on the place.";
                    foreach (var oc in c.companyRoster)
                    {
                        // Filled positions are skipped; only vacancies are listed.
                        if (oc == null || oc.employee != null) continue;
                        string role = Pretty(oc.preset?.name ?? oc.name ?? "Staff");
                        // Prefers the game's own salary text and falls back to the rounded number.
                        string pay = string.IsNullOrEmpty(oc.salaryString) ? Cur + Mathf.RoundToInt(oc.salary) : oc.salaryString;
                        string hours = Clock(oc.startTimeDecimalHour) + " to " + Clock(oc.endTimeDecialHour);
                        // Uses the place of business, then the company address. With neither, the
                        // row has no map target and no location text.
                        var at = c.placeOfBusiness ?? c.address;
                        L.Add(new Listing
                        {
                            Line = role + ", " + c.name,
                            Price = Mathf.RoundToInt(oc.salary),
                            Details = "HELP WANTED: " + role + "\n" + c.name + (at != null ? ", " + at.name : "") +
                                      "\nHours " + hours + ". Pays " + pay + "." + understaffed,
                            Map = at,
                        });
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] help wanted failed: " + e.Message); }
            return L.OrderBy(l => l.Line).ToList();
        }

        // The day is a decimal hour, so 17.5 has to read as 17:30 on a notice somebody will quote.
        static string Clock(float h)
        {
            // Wraps into 0..24, so -1 becomes 23:00 and 25.5 becomes 01:30.
            h = ((h % 24f) + 24f) % 24f;
            int hh = (int)h, mm = Mathf.RoundToInt((h - hh) * 60f);
            // Rounding can reach 60 minutes. 9.999 gives 9 and 59.94, which rounds to 60, and this
            // carry turns it into 10:00; 23.999 wraps to 00:00.
            if (mm == 60) { hh = (hh + 1) % 24; mm = 0; }
            return hh.ToString("00") + ":" + mm.ToString("00");
        }

        internal static List<Listing> Lost()
        {
            var L = new List<Listing>();
            try
            {
                // Walks every building's lost-and-found items.
                var cb = HighlanderSingleton<CityBuildings>.Instance;
                if (cb?.buildingDirectory == null) return L;
                foreach (var b in cb.buildingDirectory)
                {
                    if (b?.lostAndFound == null) continue;
                    foreach (var item in b.lostAndFound)
                    {
                        if (item == null) continue;
                        string what = Pretty(item.preset ?? "Item");
                        Human owner = null;
                        // GetHuman fills owner through ref. If the lookup fails or leaves owner
                        // null, the text says "someone" and the row has no map target.
                        string who = CityData.Instance.GetHuman(item.ownerID, ref owner, false) && owner != null ? owner.GetCitizenName() : "someone";
                        // Social credit is mentioned only when it is above zero.
                        string rew = Cur + item.rewardMoney + (item.rewardSC > 0 ? " and " + item.rewardSC + " social credit" : "");
                        L.Add(new Listing
                        {
                            Line = what + "  " + Cur + item.rewardMoney,
                            Price = Mathf.RoundToInt(item.rewardMoney),
                            Details = "LOST: " + what + "\nOwner: " + who + ", " + b.name + "\nReward " + rew + ". Return it to the owner.",
                            Map = owner?.home,
                        });
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] lost and found failed: " + e.Message); }
            return L.OrderBy(l => l.Line).ToList();
        }

        // Drops numbers and True/False from a sync disk's id before it is shown; if nothing is left the whole id is used.
        internal static string DiskName(string s)
        {
            // Splits on underscores and spaces and drops empty words, all-digit words and
            // True/False in any case. "QuickStep_2_True" leaves "QuickStep", which Pretty shows as
            // "Quick Step".
            var w = s.Split(new[] { '_', ' ' }).Where(x => x.Length > 0 && !x.All(char.IsDigit) && !x.Equals("True", StringComparison.OrdinalIgnoreCase) && !x.Equals("False", StringComparison.OrdinalIgnoreCase));
            string p = Pretty(string.Join(" ", w));
            return p.Length > 0 ? p : Pretty(s);
        }

        internal static string Pretty(string s)
        {
            // Removes every "SideJob" and turns underscores into spaces. "SideJobStealItem"
            // becomes "StealItem" here and "Steal Item" below.
            s = s.Replace("SideJob", "").Replace("_", " ");
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes before a capital only when the previous character is neither a
                // capital nor a space. So a run of capitals such as "ABCTest" stays joined.
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1]) && s[i - 1] != ' ') b.Append(' ');
                b.Append(s[i]);
            }
            // Trim removes the leading or trailing space left when a removed prefix or underscore
            // sat at the edge.
            return b.ToString().Trim();
        }
    }
}
