-- The search procedure of both services, ViewerSettings.SearchProcedure in their Web.config,
-- as a PostgreSQL function, with the places it searches. Loaded by run.sh.
DROP SCHEMA IF EXISTS maps CASCADE;
CREATE SCHEMA maps;

-- Columns in the order that the handlers read the procedure's rows.
CREATE TABLE maps.places (
  searchkey text PRIMARY KEY,
  searchclass text NOT NULL,
  geotag text NOT NULL,
  region text NOT NULL,
  label text NOT NULL,
  keydescription text NOT NULL,
  x double precision NOT NULL,
  y double precision NOT NULL,
  outsr integer NOT NULL,
  longitude double precision NOT NULL,
  latitude double precision NOT NULL
);

INSERT INTO maps.places VALUES
  ('LOC-AKL', 'locality', 'city', 'Auckland', 'Auckland Central', 'Locality: Auckland Central', 1757209.3, 5920482.8, 2193, 174.7633, -36.8485),
  ('LOC-WLG', 'locality', 'city', 'Wellington', 'Wellington Central', 'Locality: Wellington Central', 1748735.6, 5427916.5, 2193, 174.7762, -41.2865),
  ('LOC-CHC', 'locality', 'city', 'Canterbury', 'Christchurch Central', 'Locality: Christchurch Central', 1570604.4, 5180029.4, 2193, 172.6362, -43.5321),
  ('LOC-QTN', 'locality', 'town', 'Otago', 'Queenstown', 'Locality: Queenstown', 1258332.2, 5004425.3, 2193, 168.6626, -45.0312),
  ('LOC-ROT', 'locality', 'town', 'Bay of Plenty', 'Rotorua', 'Locality: Rotorua', 1884820.7, 5774015.5, 2193, 176.2497, -38.1368),
  ('LMK-AKLMUS', 'landmark', 'heritage', 'Auckland', 'Auckland War Memorial Museum', 'Landmark: Auckland Domain, Parnell', 1758468.6, 5919138.8, 2193, 174.7777, -36.8604),
  ('LMK-WLGSTN', 'landmark', 'transport', 'Wellington', 'Wellington Railway Station', 'Landmark: Bunny Street, Pipitea', 1749129.7, 5428752.5, 2193, 174.7807, -41.2789),
  ('LMK-WLGBOT', 'landmark', 'park', 'Wellington', 'Wellington Botanic Garden', 'Landmark: Glenmore Street, Thorndon', 1748017.9, 5428464.3, 2193, 174.7675, -41.2817),
  ('LMK-DUDSTN', 'landmark', 'heritage', 'Otago', 'Dunedin Railway Station', 'Landmark: Anzac Avenue, Dunedin', 1406614.4, 4917310.4, 2193, 170.5083, -45.8706),
  ('RD-AKLQST', 'road', 'street', 'Auckland', 'Queen Street, Auckland Central', 'Road: Queen Street', 1757363.9, 5920646.4, 2193, 174.765, -36.847);

-- The term is found case-insensitively within the label; class, extent ("xmin,ymin,xmax,ymax",
-- NZTM x/y unless the type is WGS84) and geotag narrow the rows only when given and not empty.
CREATE FUNCTION maps.search_places(
  searchlimit integer,
  searchterm text,
  searchclass text DEFAULT NULL,
  searchextent text DEFAULT NULL,
  searchextenttype text DEFAULT NULL,
  searchgeotag text DEFAULT NULL)
RETURNS SETOF maps.places
LANGUAGE sql STABLE AS $$
  SELECT p.*
  FROM maps.places p,
       LATERAL (SELECT string_to_array(NULLIF(search_places.searchextent, ''), ',')::double precision[] AS e) extent,
       LATERAL (SELECT CASE WHEN search_places.searchextenttype = 'WGS84' THEN p.longitude ELSE p.x END AS x,
                       CASE WHEN search_places.searchextenttype = 'WGS84' THEN p.latitude ELSE p.y END AS y) point
  WHERE strpos(lower(p.label), lower(search_places.searchterm)) > 0
    AND (COALESCE(search_places.searchclass, '') = '' OR p.searchclass = search_places.searchclass)
    AND (COALESCE(search_places.searchgeotag, '') = '' OR p.geotag = search_places.searchgeotag)
    AND (extent.e IS NULL OR (point.x BETWEEN extent.e[1] AND extent.e[3] AND point.y BETWEEN extent.e[2] AND extent.e[4]))
  ORDER BY p.label
  LIMIT search_places.searchlimit
$$;
