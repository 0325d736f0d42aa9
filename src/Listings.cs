/*
 * Builds the lists of Listing entries the app shows, from live game state: apartments for sale,
 * side jobs, the player's own apartments, vacant positions, lost items and cult meetings. Each
 * builder scans one game directory inside a try block, logs a warning if anything throws, and
 * sorts and returns whatever it collected. Entries carry a summary Line, a Details text and
 * optional Act and Print callbacks that return a message string. Those callbacks run later, when
 * the player presses a button, so Buy, Accept and Sell check the game state again before they
 * change it. Pretty, Trait and Clock turn game identifiers and times into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace SoDLorradexslist
{
    internal static class Listings
    {
        /// <summary>
        /// Maps a group preset name to its group type. It is filled on the first Clubs call and
        /// never rebuilt, and the first preset found with a given name wins.
        /// </summary>
        private static Dictionary<string, GroupPreset.GroupType> groupTypes;

        /// <summary>
        /// Read again on every use, so a change to the city currency shows up in the next text
        /// built. Falls back to "$" when there is no CityControls instance or no currency is set.
        /// </summary>
        private static string Cur => CityControls.Instance?.cityCurrency ?? "$";

        /// <summary>
        /// Lists one entry per non-null address in the game's for-sale list, with its price,
        /// building, district and room summary. Act buys it, and Print passes the sale note with
        /// the address id to Printer.Out.
        /// </summary>
        internal static List<Listing> Apartments()
        {
            var list = new List<Listing>();
            try
            {
                var gc = GameplayController.Instance;
                // With no GameplayController or no for-sale list, the result is an empty list
                // rather than an error.
                if (gc?.forSale == null) return list;
                foreach (NewAddress addr in gc.forSale)
                {
                    if (addr == null) continue;
                    // The price is read once for the Line and Details text. Buy reads GetPrice
                    // again when pressed, so the amount charged is the price at that moment.
                    int price = addr.GetPrice();
                    list.Add(new Listing
                    {
                        Line = $"{addr.name}  {Cur}{price}",
                        Price = price,
                        Building = addr.building?.name ?? "",
                        Details = $"FOR SALE: {addr.name}\n" +
                                  $"{addr.building?.name}, {addr.district?.name}\n" +
                                  $"{Rooms(addr)}\n" +
                                  $"Asking {Cur}{price}",
                        Map = addr,
                        Photo = addr,
                        Print = c => Printer.Out(c, InteriorControls.Instance?.saleNote, null, Interactable.PassedVarType.addressID,
                            addr.id, "For-sale note for " + addr.name),
                        ActLabel = "Buy",
                        Act = () => Buy(addr)
                    });
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] apartments failed: " + e.Message); }
            // Sorting is by the summary text, which begins with the address name. This also runs
            // after a caught exception, so a partial list still comes back sorted.
            return list.OrderBy(l => l.Line).ToList();
        }

        /// <summary>
        /// Checks run in this order: the address is still listed, it has a residence, and the
        /// player can pay. Only then is money taken and the residence bought. Example: price 500
        /// and money 300 returns the "You need" message and changes nothing.
        /// </summary>
        private static string Buy(NewAddress addr)
        {
            var gc = GameplayController.Instance;
            int price = addr.GetPrice();
            if (!gc.forSale.Contains(addr)) return addr.name + " is no longer for sale.";
            if (addr.residence == null) return addr.name + " cannot be bought from here.";
            if (gc.money < price)
                return $"You need {Cur}{price} for {addr.name}. You have {Cur}{gc.money}.";
            // The money is deducted before BuyNewResidence is called.
            gc.AddMoney(-price, true, "Property purchase");
            PlayerApartmentController.Instance.BuyNewResidence(addr.residence);
            return "SOLD! " + addr.name + " is yours.";
        }

        /// <summary>
        /// Counts the rooms that are non-null and not flagged as null rooms, and describes the
        /// floor. Example: floor 3 with four such rooms gives "Floor 3, 4 rooms.". Floor 0 or below
        /// gives "Ground floor or basement, 4 rooms.". No floor gives "4 rooms.".
        /// </summary>
        private static string Rooms(NewAddress a)
        {
            int rooms = 0;
            if (a.rooms != null)
                foreach (NewRoom r in a.rooms)
                    if (r != null && !r.isNullRoom) rooms++;
            string floor = a.floor == null ? "" :
                (a.floor.floor <= 0 ? "Ground floor or basement, " : $"Floor {a.floor.floor}, ");
            return $"{floor}{rooms} rooms.";
        }

        /// <summary>
        /// Ranks each side job by status: 0 open, 1 taken, 2 not posted yet, 3 ended, 4 failed.
        /// Results are sorted by rank, then by Line, so open jobs come first.
        /// </summary>
        internal static List<Listing> Jobs()
        {
            var list = new List<(int, Listing)>();
            try
            {
                var sj = SideJobController.Instance;
                if (sj?.allJobsDictionary == null) return new List<Listing>();
                foreach (var kv in sj.allJobsDictionary)
                {
                    SideJob job = kv.Value;
                    if (job == null) continue;

                    string kind = Pretty(job.preset?.name ?? "Job");
                    string where = job.post?.node?.gameLocation?.name ?? "";
                    string status;
                    int rank;
                    // The order of the tests decides the status. A failed job counts as failed
                    // even if it has also ended or was accepted, and an accepted job counts as
                    // taken whatever its posting state.
                    if (job.failed) { status = "failed"; rank = 4; }
                    else if (job.state == SideJob.JobState.Ended) { status = "ended"; rank = 3; }
                    else if (job.accepted) { status = "taken"; rank = 1; }
                    else if (job.state != SideJob.JobState.PostedJobs) { status = "not posted yet"; rank = 2; }
                    else { status = "open"; rank = 0; }

                    // Not-posted jobs are dropped unless ShowNotPosted is on, and ended or failed
                    // jobs unless ShowEnded is on.
                    if (rank == 2 && !Plugin.ShowNotPosted.Value) continue;
                    if (rank >= 3 && !Plugin.ShowEnded.Value) continue;

                    bool open = rank == 0;
                    // Disk ownership is only looked up when the job names a reward disk.
                    bool hasDisk = !string.IsNullOrEmpty(job.rewardSyncDisk);
                    bool gotDisk = hasDisk && DiskOwned(job.rewardSyncDisk);

                    NewGameLocation notice = job.post?.node?.gameLocation;

                    // Example Line: reward 250 with a disk the player lacks, status open, gives
                    // "Kind  $250 + disk  [open]". Only open jobs get an action: Accept in
                    // convenient mode, otherwise Pin when a notice location exists. Print is
                    // offered only for open jobs whose post has a preset.
                    list.Add((rank, new Listing
                    {
                        Line = $"{kind}  {Cur}{job.reward}{(hasDisk ? (gotDisk ? " + disk (have it)" : " + disk") : "")}  [{status}]",
                        Price = Mathf.RoundToInt(job.reward),
                        Disk = hasDisk,
                        Have = gotDisk,
                        Details = $"JOB: {kind}\nPays {Cur}{job.reward}. Status: {status}.\n" +
                                  (where.Length > 0 ? "Notice at " + where + "." + (open && !Plugin.Convenient ? " Read it there, then call or meet the poster as it says." : "") : "No notice posted yet.") +
                                  Extra(job),

                        ActLabel = !open ? "" :
                                   Plugin.Convenient ? "Accept" :
                                   notice != null    ? "Pin" : "",
                        Act = !open ? (Func<string>)null :
                                   Plugin.Convenient ? () => Accept(job, kind) :
                                   notice != null    ? () => PinNotice(notice, kind) : null,
                        Print = open && job.post?.preset != null
                                    ? c => Printer.Copy(c, job.post, "Copy of the " + kind + " notice") : null,
                        Map = job.post?.node?.gameLocation
                    }));
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] jobs failed: " + e.Message); }
            // The rank is kept in the tuple only for ordering and is dropped from the returned
            // list.
            return list.OrderBy(x => x.Item1).ThenBy(x => x.Item2.Line).Select(x => x.Item2).ToList();
        }

        /// <summary>
        /// Whatever text PinToCase returns is placed in the message as is. When that text is empty,
        /// " Pinned." is added in its place.
        /// </summary>
        private static string PinNotice(NewGameLocation notice, string kind)
        {
            string path = LorradexApp.PinToCase(notice);
            return kind + ": notice at " + (notice?.name ?? "?") + "." +
                   path +
                   (path.Length > 0 ? "" : " Pinned.") + " Read it there, then call or meet the poster.";
        }

        /// <summary>
        /// The check is repeated at press time, so a job that was accepted or left PostedJobs after
        /// the list was drawn is refused without calling AcceptJob.
        /// </summary>
        private static string Accept(SideJob j, string kind)
        {
            if (j.accepted || j.state != SideJob.JobState.PostedJobs) return kind + " is no longer open.";
            j.AcceptJob();
            return "ACCEPTED: " + kind + ". It is on your case board.";
        }

        /// <summary>
        /// Lists each apartment the player owns with its sale value. The current home gets no Sell
        /// action. The Print slot is reused as "Set as home", with PrintRedraws set so the list is
        /// drawn again after the move.
        /// </summary>
        internal static List<Listing> Mine()
        {
            var list = new List<Listing>();
            try
            {
                Player p = Player.Instance;
                if (p?.apartmentsOwned == null) return list;
                // The share is clamped to 0 through 1. Example: a price of 1000 with SellShare 0.6
                // pays 600 and shows "60%". A SellShare of 1.5 pays the full 1000.
                float share = Mathf.Clamp(Plugin.SellShare.Value, 0f, 1f);
                foreach (NewAddress addr in p.apartmentsOwned)
                {
                    if (addr == null) continue;
                    // Addresses are compared by Pointer here, the same test SetHome and Sell use.
                    bool isHome = p.home != null && p.home.Pointer == addr.Pointer;
                    // The payout is fixed when the list is built and passed to Sell unchanged.
                    int pay = Mathf.RoundToInt(addr.GetPrice() * share);
                    list.Add(new Listing
                    {
                        Line = addr.name + (isHome ? "  [home]" : $"  {Cur}{pay}"),
                        Price = pay,
                        Building = addr.building?.name ?? "",
                        Details = isHome
                            ? addr.name + "\nThis is your current home, so it cannot be sold. " +
                              "Pick another of your apartments and press Set as home first."
                            : addr.name + "\n" +
                              $"{addr.building?.name}, {addr.district?.name}\n" +
                              $"Sells for {Cur}{pay} ({Mathf.RoundToInt(share * 100)}% of the price).\n" +
                              "Anything you left there stays with it.",
                        ActLabel = isHome ? "" : "Sell",
                        Act = isHome ? (Func<string>)null : () => Sell(addr, pay),
                        Print = isHome ? null : _ => SetHome(addr),
                        PrintLabel = "Set as home",
                        PrintRedraws = true,
                        Map = addr,
                        Photo = addr
                    });
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] my apartments failed: " + e.Message); }
            return list.OrderBy(l => l.Line).ToList();
        }

        // Makes one of your other flats your home: set the residence, then keep the old home in
        // the owned list.
        private static string SetHome(NewAddress addr)
        {
            // Without a player or a residence on the address, nothing is changed.
            Player p = Player.Instance;
            if (p == null || addr.residence == null) return addr.name + " cannot be your home.";

            // The old home is read before SetResidence so it can be compared and re-added
            // afterwards.
            NewAddress oldHome = p.home;
            p.SetResidence(addr.residence);

            // Put the old apartment back in the list if it is not the new home, so it can still be
            // sold or set as home again.
            if (oldHome != null && oldHome.Pointer != addr.Pointer && !p.apartmentsOwned.Contains(oldHome))
                p.apartmentsOwned.Add(oldHome);

            // Success is judged by reading the player's home after the call, not by anything
            // SetResidence returns.
            bool ok = p.home != null && p.home.Pointer == addr.Pointer;
            Plugin.L.LogInfo($"[KL] set as home {addr.name}: {(ok ? "done" : "did not take")}, old home {oldHome?.name}");
            if (!ok) return "Could not move your home to " + addr.name + ".";

            return addr.name + " is now your home." +
                   (oldHome != null && oldHome.Pointer != addr.Pointer ? " You can sell " + oldHome.name + " now." : "");
        }

        /// <summary>
        /// Refuses the current home and any address not in the owned list. It then removes
        /// ownership, residency and the keys to every entrance door, puts the address back on the
        /// market and pays out.
        /// </summary>
        private static string Sell(NewAddress addr, int pay)
        {
            Player p = Player.Instance;
            if (p.home != null && p.home.Pointer == addr.Pointer)
                return "You cannot sell your current home.";
            // A second press on the same entry finds the address already removed and returns "not
            // yours", so the player is paid only once.
            if (!p.apartmentsOwned.Contains(addr))
                return addr.name + " is not yours.";

            p.apartmentsOwned.Remove(addr);
            if (addr.owners != null && addr.owners.Contains(p)) addr.RemoveOwner(p);
            if (addr.inhabitants != null && addr.inhabitants.Contains(p)) addr.RemoveInhabitant(p);

            if (addr.entrances != null)
                foreach (var en in addr.entrances)
                    if (en?.door != null) p.RemoveFromKeyring(en.door);

            // Puts the address back on the market if it is not listed already.
            bool stillListed = ListForSale(addr, GameplayController.Instance);

            // Payment happens whether or not relisting worked. stillListed only changes the
            // message.
            GameplayController.Instance.AddMoney(pay, true, "Property sale");
            return $"SOLD {addr.name} for {Cur}{pay}." +
                   (stillListed ? " It is back on the market." : "");
        }

        // Runs the game's for-sale update once with a copy of the residence preset that allows
        // listing, then restores the original preset.
        private static bool ListForSale(NewAddress addr, GameplayController gc)
        {
            // An address that is already listed returns true without touching its preset.
            if (gc.forSale.Contains(addr)) return true;
            var res = addr.residence;
            var preset = res?.preset;
            var cb = UnityEngine.Object.FindObjectOfType<CitizenBehaviour>();
            // Needs a residence, a preset and some CitizenBehaviour in the scene, because the
            // listing is done by that component's UpdateForSale.
            if (res == null || preset == null || cb == null) return false;

            // Instantiate makes a separate preset object, so turning on enableForSale leaves the
            // original asset unchanged.
            var copy = UnityEngine.Object.Instantiate(preset);
            copy.enableForSale = true;
            res.preset = copy;
            try
            {
                cb.UpdateForSale();
            }
            finally
            {
                // The finally block restores the original preset and destroys the copy even if
                // UpdateForSale throws.
                res.preset = preset;
                UnityEngine.Object.Destroy(copy);
            }
            // The result comes from checking the for-sale list afterwards, not from UpdateForSale.
            bool got = gc.forSale.Contains(addr);
            Plugin.L.LogInfo($"[KL] {addr.name} {(got ? "listed for sale" : "not listed for sale")}");
            return got;
        }

        /// <summary>
        /// Adds the reward disk line, then either the target's actual traits in convenient mode
        /// (Leads) or only the kinds of clue (LeadTypes).
        /// </summary>
        private static string Extra(SideJob j)
        {
            string s = "";
            if (!string.IsNullOrEmpty(j.rewardSyncDisk))
                s += "\nPlus a sync disk: " + DiskName(j.rewardSyncDisk) + "." +
                     (DiskOwned(j.rewardSyncDisk) ? " You already have it installed." : "");
            if (Plugin.Convenient)
            {
                string leads = Leads(j);
                if (leads.Length > 0) s += "\n" + leads;
            }
            else
            {
                string types = LeadTypes(j);
                if (types.Length > 0) s += "\n" + types;
            }
            return s;
        }

        // Names the clue KINDS a job brings, never their values. So you know what to watch for
        // when you collect clues without the list handing you the answer.
        internal static string LeadTypes(SideJob j)
        {
            if (j.leadKeys == null || j.leadKeys.Count == 0) return "";
            var names = new List<string>();
            foreach (Evidence.DataKey k in j.leadKeys)
            {
                string one = "";
                // A key whose text cannot be formed is skipped. Duplicates are dropped after
                // formatting. Example: hairColour goes through Pretty to "hair Colour", then to
                // "hair colour".
                try { one = Pretty(k.ToString()).ToLowerInvariant(); } catch { }
                if (one.Length > 0 && !names.Contains(one)) names.Add(one);
            }
            return names.Count == 0 ? "" : "Clues you will get: " + string.Join(", ", names) + ".";
        }

        /// <summary>
        /// Turns each lead key into the target's real value for that trait. A missing descriptor or
        /// missing data gives null, and that key is left out.
        /// </summary>
        internal static string Leads(SideJob j)
        {
            Human t = j.purp;
            if (t == null || j.leadKeys == null || j.leadKeys.Count == 0) return "";

            Descriptors d = t.descriptors;
            var clues = new List<string>();

            foreach (Evidence.DataKey k in j.leadKeys)
            {
                string c = null;
                try
                {
                    switch (k)
                    {
                        case Evidence.DataKey.gender:        c = t.gender.ToString(); break;
                        // Age is rounded to the nearest 5. Example: 38 / 5 = 7.6, which rounds to
                        // 8, giving "about 40 years old".
                        case Evidence.DataKey.age:           c = "about " + (Mathf.RoundToInt(t.GetAge() / 5f) * 5) + " years old"; break;
                        case Evidence.DataKey.age_preset:    c = Trait(t.GetAgeGroup().ToString()).ToLowerInvariant(); break;
                        case Evidence.DataKey.height:
                        case Evidence.DataKey.heightClue:    c = d == null ? null : Trait(d.height.ToString()) + " height"; break;
                        case Evidence.DataKey.build:         c = d == null ? null : Trait(d.build.ToString()) + " build"; break;
                        case Evidence.DataKey.eyeColor:      c = d == null ? null : Trait(d.eyeColour.ToString()) + " eyes"; break;
                        case Evidence.DataKey.hairColour:    c = d == null ? null : Trait(d.hairType.ToString()) + " " + Trait(d.hairColourCategory.ToString()) + " hair"; break;
                        case Evidence.DataKey.shoeSize:
                        case Evidence.DataKey.shoeSizeID:    c = d == null ? null : "shoe size " + d.shoeSize; break;
                        case Evidence.DataKey.bloodType:     c = "blood " + Trait(t.bloodType.ToString()); break;
                        case Evidence.DataKey.firstNameLetter: c = string.IsNullOrEmpty(t.firstName) ? null : "first name starts with " + t.firstName[0]; break;
                        case Evidence.DataKey.firstname_bool: c = t.firstName; break;
                        case Evidence.DataKey.FullName_bool: c = t.GetCitizenName(); break;
                        case Evidence.DataKey.homeAddress:   { string b = t.home?.building?.name; c = b == null ? null : "lives in " + b; break; }
                        case Evidence.DataKey.employer:      { string e = t.job?.employer?.name; c = e == null ? null : "works at " + e; break; }
                        case Evidence.DataKey.job:           { string jn = t.job?.preset?.name; c = jn == null ? null : "works as " + Pretty(jn).ToLowerInvariant(); break; }
                        // Keys with no case here fall back to the key's own name, formatted as in
                        // LeadTypes.
                        default:                             c = Pretty(k.ToString()).ToLowerInvariant(); break;
                    }
                }
                catch { c = Pretty(k.ToString()).ToLowerInvariant(); }

                // Blank values and repeats are left out, so height and heightClue with the same
                // value appear once.
                if (!string.IsNullOrWhiteSpace(c) && !clues.Contains(c)) clues.Add(c);
            }
            return clues.Count == 0 ? "" : "Target: " + string.Join(", ", clues) + ".";
        }

        /// <summary>
        /// Rewrites known enum names as plain words, for example Opos as "O+". Any other value
        /// loses a trailing "Eyes" and is otherwise returned unchanged.
        /// </summary>
        private static string Trait(string v)
        {
            switch (v)
            {
                case "veryShort": return "very short";
                case "hShort":    return "short";
                case "hAverage":  return "average";
                case "veryTall":  return "very tall";
                case "shortHair": return "short";
                case "longHair":  return "long";
                case "bald":      return "bald";
                case "youngAdult":return "young adult";
                case "Apos":      return "A+";
                case "Aneg":      return "A-";
                case "Bpos":      return "B+";
                case "Bneg":      return "B-";
                case "Opos":      return "O+";
                case "Oneg":      return "O-";
                case "ABpos":     return "AB+";
                case "ABneg":     return "AB-";
                default:          return v.EndsWith("Eyes") ? v.Substring(0, v.Length - 4) : v;
            }
        }

        // Vacant positions from the company directory: which shift, what it pays, where it is.
        internal static List<Listing> Help()
        {
            // For each company, the first pass counts non-null roster slots and filled slots. The
            // second pass lists each empty slot.
            var list = new List<Listing>();
            try
            {
                var companies = CityData.Instance?.companyDirectory;
                if (companies == null) return list;
                foreach (Company c in companies)
                {
                    if (c == null || c.companyRoster == null) continue;

                    int filled = 0, total = 0;
                    foreach (Occupation s in c.companyRoster)
                    {
                        if (s == null) continue;
                        total++;
                        if (s.employee != null) filled++;
                    }
                    // The same staffing line is attached to every vacancy of the company. Example:
                    // 3 of 5 filled gives two listings, each saying "3 of 5".
                    string shortStaffed = $"\nShort-staffed: {filled} of {total} positions filled, so fewer eyes on the place.";

                    foreach (Occupation s in c.companyRoster)
                    {
                        if (s == null || s.employee != null) continue;
                        // The work preset's name first, then the occupation's own name.
                        string posting = s.preset?.name ?? s.name ?? "Staff";
                        string job = Pretty(posting);
                        // The game's own salary string is preferred. Otherwise the salary is
                        // rounded and prefixed with the currency.
                        string pay = string.IsNullOrEmpty(s.salaryString)
                                     ? Cur + Mathf.RoundToInt(s.salary)
                                     : s.salaryString;
                        string hours = Clock(s.startTimeDecimalHour) + " to " + Clock(s.endTimeDecialHour);
                        // The place of business is used when set, otherwise the company address.
                        // With neither, the entry has no map target.
                        NewGameLocation at = c.placeOfBusiness ?? c.address;

                        list.Add(new Listing
                        {
                            Line = job + ", " + c.name,
                            Price = Mathf.RoundToInt(s.salary),
                            Details = "HELP WANTED: " + job + "\n" +
                                      c.name + (at != null ? ", " + at.name : "") + "\n" +
                                      "Hours " + hours + ". Pays " + pay + "." + shortStaffed,
                            Map = at
                        });
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] help wanted failed: " + e.Message); }
            return list.OrderBy(l => l.Line).ToList();
        }

        /// <summary>
        /// Wraps any hour value into 0 to 24 and formats it as HH:MM. Example: -1.5 becomes 22.5
        /// and shows "22:30". 9.999 rounds to 60 minutes and carries to "10:00". 23.999 carries to
        /// "00:00".
        /// </summary>
        private static string Clock(float h)
        {
            h = ((h % 24f) + 24f) % 24f;
            int hh = (int)h;
            int mm = Mathf.RoundToInt((h - hh) * 60f);
            if (mm == 60) { hh = (hh + 1) % 24; mm = 0; }
            return $"{hh:00}:{mm:00}";
        }

        // Lost items registered at each building, with their owner and the reward.
        internal static List<Listing> Lost()
        {
            var list = new List<Listing>();
            try
            {
                var buildings = HighlanderSingleton<CityBuildings>.Instance;
                if (buildings?.buildingDirectory == null) return list;

                foreach (NewBuilding b in buildings.buildingDirectory)
                {
                    // Buildings with no lost-and-found list are skipped.
                    if (b?.lostAndFound == null) continue;
                    foreach (var item in b.lostAndFound)
                    {
                        if (item == null) continue;
                        string name = Pretty(item.preset ?? "Item");
                        Human h = null;
                        // An owner id that does not resolve shows "someone", and the entry then
                        // has no map target.
                        string owner = CityData.Instance.GetHuman(item.ownerID, ref h, false) && h != null
                                       ? h.GetCitizenName() : "someone";
                        // Social credit is mentioned only when it is above zero.
                        string reward = Cur + item.rewardMoney +
                                        (item.rewardSC > 0 ? $" and {item.rewardSC} social credit" : "");

                        list.Add(new Listing
                        {
                            Line = name + "  " + Cur + item.rewardMoney,
                            Price = Mathf.RoundToInt(item.rewardMoney),
                            Details = "LOST: " + name + "\nOwner: " + owner + ", " + b.name + "\n" +
                                      "Reward " + reward + ". Return it to the owner.",
                            Map = h?.home
                        });
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] lost and found failed: " + e.Message); }
            return list.OrderBy(l => l.Line).ToList();
        }

        // Cult meetings. The game keeps every group meeting in the same directory; only the group
        // preset's type separates a cult meeting from the others.
        internal static List<Listing> Clubs()
        {
            var list = new List<Listing>();
            try
            {
                var groups = GroupsController.Instance;
                var city = CityData.Instance;
                if (groups?.groups == null || city == null) return list;

                // Built from every loaded GroupPreset the first time clubs are listed.
                if (groupTypes == null)
                {
                    groupTypes = new Dictionary<string, GroupPreset.GroupType>();
                    foreach (GroupPreset p in Resources.FindObjectsOfTypeAll<GroupPreset>())
                        if (p != null && !groupTypes.ContainsKey(p.name)) groupTypes[p.name] = p.groupType;
                }

                foreach (GroupsController.SocialGroup g in groups.groups)
                {
                    if (g == null || string.IsNullOrEmpty(g.preset)) continue;
                    // Groups whose preset name is not in the cache are skipped, as are groups of
                    // any type other than Cult.
                    if (!groupTypes.TryGetValue(g.preset, out var kind) || kind != GroupPreset.GroupType.Cult) continue;

                    // The schedule comes from weekDays and the start time. RedGums groups are left off.
                    if (g.preset.StartsWith("RedGums")) continue;
                    // Groups whose meeting place is not in the address dictionary are skipped.
                    if (!city.addressDictionary.TryGetValue(g.meetingPlace, out NewAddress at) || at == null) continue;

                    var days = new List<string>();
                    // If reading the days throws, the days read so far are kept.
                    try { if (g.weekDays != null) foreach (SessionData.WeekDay d in g.weekDays) days.Add(d.ToString()); } catch { }
                    // Capitalises the first letter of each day. The Line then shortens each day to
                    // three letters, for example "Mon".
                    days = days.Select(d => d.Length > 0 ? char.ToUpper(d[0]) + d.Substring(1) : d).ToList();
                    // Example: start 19.75 gives 1185 minutes, shown as "19:45". A start of 24.5
                    // gives 1470 minutes, shown as "00:30".
                    int mins = Mathf.RoundToInt(g.decimalStartTime * 60f);
                    string hhmm = $"{(mins / 60) % 24:00}:{mins % 60:00}";

                    string name = Pretty(g.preset);
                    string when = days.Count == 0 ? "on no fixed day" : string.Join(" and ", days);

                    list.Add(new Listing
                    {
                        Line = name + "  " + string.Join(", ", days.Select(d => d.Length > 3 ? d.Substring(0, 3) : d)) + " " + hhmm,
                        Building = at?.building?.name ?? "",
                        Next = HoursUntil(g.weekDays, g.decimalStartTime),
                        Details = "CLUB: " + name + "\n" +
                                  "Meets " + when + " at " + hhmm + ", at " + (at != null ? at.name : "") +
                                  (at?.building != null ? " (" + at.building.name + ")" : "") + ".\nAll welcome.",
                        Map = at
                    });
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[KL] clubs failed: " + e.Message); }
            // Sorted by hours to the next meeting, then by name.
            return list.OrderBy(l => l.Next).ThenBy(l => l.Line).ToList();
        }

        /// <summary>
        /// Lists the week from Monday. Subtracting two indexes gives the number of days between
        /// them.
        /// </summary>
        private static readonly string[] WeekNames = { "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday" };

        // Hours from now until the first listed day at the start time, within one week.
        private static float HoursUntil(Il2CppSystem.Collections.Generic.List<SessionData.WeekDay> days, float start)
        {
            // 999 means unknown. It sorts after any real wait, which is always under 168 hours.
            float best = 999f;
            try
            {
                var s = SessionData.Instance;
                // A current day that does not match a name here returns 999.
                int today = Array.IndexOf(WeekNames, s.day.ToString().ToLowerInvariant());
                if (days == null || today < 0) return best;
                foreach (SessionData.WeekDay d in days)
                {
                    int i = Array.IndexOf(WeekNames, d.ToString().ToLowerInvariant());
                    if (i < 0) continue;
                    // Example: today Wednesday (2), meeting Monday (0) at 20:00, clock 10:00. The
                    // wait is -48 + 10 = -38, and adding 168 gives 130. A meeting starting exactly
                    // now gives 0 and is kept.
                    float wait = (i - today) * 24f + start - s.decimalClock;
                    while (wait < 0f) wait += 168f;
                    if (wait < best) best = wait;
                }
            }
            catch { }
            return best;
        }

        // True if the player has acquired this sync disk.
        internal static bool DiskOwned(string preset)
        {
            try
            {
                var up = UpgradesController.Instance;
                if (up?.upgrades == null) return false;
                foreach (UpgradesController.Upgrades u in up.upgrades)
                {
                    // Every state other than NotAcquired counts as having the disk.
                    if (u == null || u.state == UpgradesController.SyncDiskState.NotAcquired) continue;
                    // Matching is by exact preset name.
                    var p = u.preset ?? u.GetPreset();
                    if (p != null && p.name == preset) return true;
                }
            }
            catch { }
            return false;
        }

        internal static string DiskName(string s)
        {
            // Splits on underscores and spaces and drops empty, all-digit, True and False words.
            // Example: "Night_Vision_2_False" becomes "Night Vision". If no word survives, the
            // whole input is formatted instead.
            string[] words = s.Split('_', ' ').Where(w => w.Length > 0 && !w.All(char.IsDigit)
                                                                && !w.Equals("True", StringComparison.OrdinalIgnoreCase)
                                                                && !w.Equals("False", StringComparison.OrdinalIgnoreCase)).ToArray();
            string r = Pretty(string.Join(" ", words));
            return r.Length > 0 ? r : Pretty(s);
        }

        /// <summary>
        /// Removes every "SideJob", turns underscores into spaces and adds a space before a capital
        /// letter that follows a lowercase letter or digit. Example: "SideJobStealItem" becomes
        /// "Steal Item". Runs of capitals stay together. Callers give a non-null fallback before
        /// calling.
        /// </summary>
        internal static string Pretty(string s)
        {
            s = s.Replace("SideJob", "").Replace("_", " ");
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1]) && s[i - 1] != ' ')
                    sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString().Trim();
        }
    }
}
