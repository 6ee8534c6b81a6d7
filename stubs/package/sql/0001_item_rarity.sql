-- Shipped in 2026.11.20 and already part of schema 2026.12.01: a database built from that schema
-- marks it applied without running it.
ALTER TABLE "ItemDefinitions" ADD COLUMN "Rarity" integer NOT NULL DEFAULT 0;
