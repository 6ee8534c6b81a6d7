-- The reference data of a playable world: the items everything else is built from.
INSERT INTO "ItemDefinitions" ("ItemDefinitionId", "Name") VALUES
    (1, 'Iron Ore'),
    (2, 'Ice'),
    (3, 'Hull Plate'),
    (4, 'Fuel Cell'),
    (5, 'Mining Laser')
ON CONFLICT DO NOTHING;
