/*
 * Builds count fictitious contacts from fixed tables of names, streets, cities, companies and
 * categories. A Random seeded with 42 means every call with the same count returns the same list.
 * Each contact takes its values through a fixed sequence of Random calls, so adding, removing or
 * reordering one draw changes every contact that follows. Addresses, categories and notes are
 * filled only part of the time, so the list contains gaps. Each contact has Prepare called once
 * all its fields are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EtikettenDruck
{
    // Sample contacts for the demo mode. No Outlook involved, so the contact
    // preview and filtering can be examined without touching live data.
    internal static class DemoData
    {
        public static List<Contact> Create(int count)
        {
            string[] firstNames = { "Anna", "Bernd", "Claudia", "Dieter", "Eva", "Frank", "Gisela",
                                    "Heinz", "Ingrid", "Jürgen", "Katrin", "Lars", "Monika", "Norbert",
                                    "Petra", "Rolf", "Sabine", "Thomas", "Ursula", "Wolfgang" };
            string[] lastNames = { "Müller", "Schmidt", "Schneider", "Fischer", "Weber", "Meyer", "Wagner",
                                   "Becker", "Schulz", "Hoffmann", "Schäfer", "Koch", "Bauer", "Richter",
                                   "Klein", "Wolf", "Schröder", "Neumann", "Schwarz", "Zimmermann" };
            string[] streets = { "Hauptstraße", "Bahnhofstraße", "Gartenweg", "Schulstraße", "Lindenallee",
                                 "Am Marktplatz", "Bergstraße", "Kirchgasse", "Industriestraße", "Mühlenweg" };
            // Each entry is postal code then city; Country is later derived from the city name
            // alone.
            string[][] cities = {
                new[] { "10115", "Berlin" }, new[] { "20095", "Hamburg" }, new[] { "80331", "München" },
                new[] { "50667", "Köln" }, new[] { "60311", "Frankfurt am Main" }, new[] { "70173", "Stuttgart" },
                new[] { "04109", "Leipzig" }, new[] { "28195", "Bremen" }, new[] { "8001", "Zürich" },
                new[] { "1010", "Wien" },
            };
            // Three of the nine entries are empty, so about a third of the contacts get no
            // company, and those also get no department or job title drawn.
            string[] companies = { "", "", "Müller & Söhne GmbH", "Stadtwerke Musterstadt", "Autohaus Schneider",
                                   "Bäckerei Fischer", "Ingenieurbüro Weber und Partner mbB", "Verlag Becker KG", "" };
            string[] categories = { "Kunden", "Lieferanten", "Weihnachtskarte", "Verein", "Presse", "Familie" };

            Random random = new Random(42);
            List<Contact> result = new List<Contact>();
            for (int i = 0; i < count; i++) {
                string[] city = cities[random.Next(cities.Length)];
                Contact contact = new Contact {
                    FirstName = firstNames[random.Next(firstNames.Length)],
                    LastName = lastNames[random.Next(lastNames.Length)],
                    Company = companies[random.Next(companies.Length)],
                };
                contact.FullName = contact.FirstName + " " + contact.LastName;
                if (contact.Company.Length > 0) {
                    // One entry of four in each inline list is empty, so department or job title
                    // stays blank for about a quarter of company contacts.
                    contact.Department = new[] { "Einkauf", "Vertrieb", "Buchhaltung", "" }[random.Next(4)];
                    contact.JobTitle = new[] { "Geschäftsführung", "Sachbearbeitung", "Leitung", "" }[random.Next(4)];
                }
                contact.FileAs = contact.LastName + ", " + contact.FirstName;
                // Seven in eight contacts get a mailing address; the rest have no address at all.
                if (random.Next(8) != 0) {
                    contact.Mailing = new Address {
                        Street = streets[random.Next(streets.Length)] + " " + random.Next(1, 120),
                        PostalCode = city[0], City = city[1],
                        Country = city[1] == "Zürich" ? "Schweiz" : (city[1] == "Wien" ? "Österreich" : "Deutschland"),
                    };
                    // The same Address instance is assigned, so the mailing address and the
                    // business or home address are one object.
                    if (contact.Company.Length > 0) contact.Business = contact.Mailing;
                    else contact.Home = contact.Mailing;
                    // About a third of company contacts also get a separate home address, in a
                    // city drawn independently of the first.
                    if (contact.Company.Length > 0 && random.Next(3) == 0) {
                        string[] other = cities[random.Next(cities.Length)];
                        contact.Home = new Address {
                            Street = streets[random.Next(streets.Length)] + " " + random.Next(1, 120),
                            PostalCode = other[0], City = other[1],
                            Country = other[1] == "Zürich" ? "Schweiz" : (other[1] == "Wien" ? "Österreich" : "Deutschland"),
                        };
                    }
                }
                var picked = new List<string>();
                // Two in three contacts get one category, and one in five draws an extra that is
                // skipped if already picked. A contact therefore ends with zero, one or two
                // categories.
                if (random.Next(3) != 0) picked.Add(categories[random.Next(categories.Length)]);
                if (random.Next(5) == 0) {
                    string extra = categories[random.Next(categories.Length)];
                    if (!picked.Contains(extra)) picked.Add(extra);
                }
                contact.Categories = picked.ToArray();
                // About a quarter of the contacts get one of the fixed notes.
                if (random.Next(4) == 0)
                    contact.Notes = new[] { "Wünscht Rechnung per Post.", "Ansprechpartner wechselt zum Jahresende.",
                                            "Newsletter abbestellt.", "Bitte keine Werbung zusenden.",
                                            "Stammkunde seit 2015, erhält Weihnachtskarte." }[random.Next(5)];
                contact.Prepare();
                result.Add(contact);
            }
            return result;
        }
    }
}
