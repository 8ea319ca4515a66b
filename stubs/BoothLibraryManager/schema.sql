-- Stand-in for BOOTH Library Manager, the desktop program that writes data.db: the tables and
-- columns that BoothCatalogReader reads, so tests and the README's example can make a catalog.
-- preferences.item_directory_path holds the download root as UTF-16LE bytes.
CREATE TABLE preferences (item_directory_path BLOB);
CREATE TABLE booth_items (id INTEGER PRIMARY KEY, name TEXT NOT NULL, thumbnail_url TEXT, shop_subdomain TEXT, sub_category INTEGER, adult INTEGER);
CREATE TABLE booth_item_tag_relations (booth_item_id INTEGER NOT NULL, tag TEXT NOT NULL);
CREATE TABLE overwritten_booth_items (booth_item_id INTEGER PRIMARY KEY, adult INTEGER);
CREATE TABLE shops (subdomain TEXT PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE parent_categories (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE sub_categories (id INTEGER PRIMARY KEY, name TEXT NOT NULL, parent_category_id INTEGER);
CREATE TABLE lists (id INTEGER PRIMARY KEY, title TEXT NOT NULL);
CREATE TABLE list_items (list_id INTEGER NOT NULL, item_id TEXT NOT NULL);
