<?xml version="1.0" encoding="UTF-8"?>
<tileset version="1.8" tiledversion="1.8.2" name="meadow" tilewidth="32" tileheight="32" tilecount="24" columns="8">
 <image source="meadow.png" width="256" height="96"/>
 <tile id="0" type="grass"/>
 <tile id="1" type="lush_grass"/>
 <tile id="2" type="sand"/>
 <tile id="3" type="path"/>
 <tile id="4" type="water">
  <properties>
   <property name="blocked" type="bool" value="true"/>
  </properties>
 </tile>
 <tile id="5" type="wall">
  <properties>
   <property name="blocked" type="bool" value="true"/>
  </properties>
 </tile>
 <tile id="6" type="floor"/>
 <tile id="7" type="tree">
  <properties>
   <property name="blocked" type="bool" value="true"/>
   <property name="sprite" value="sprites/tree.png"/>
  </properties>
 </tile>
 <tile id="8" type="plant">
  <properties>
   <property name="blocked" type="bool" value="true"/>
   <property name="sprite" value="sprites/bush.png"/>
   <property name="picked_sprite" value="sprites/bush_picked.png"/>
   <property name="gives" value="berries"/>
  </properties>
 </tile>
 <tile id="9" type="station">
  <properties>
   <property name="blocked" type="bool" value="true"/>
   <property name="sprite" value="sprites/campfire.png"/>
   <property name="station" value="campfire"/>
   <property name="light_radius" type="int" value="4"/>
  </properties>
 </tile>
 <tile id="10" type="roof">
  <properties>
   <property name="roof_edge" value="nw"/>
  </properties>
 </tile>
 <tile id="11" type="roof">
  <properties>
   <property name="roof_edge" value="n"/>
  </properties>
 </tile>
 <tile id="12" type="roof">
  <properties>
   <property name="roof_edge" value="ne"/>
  </properties>
 </tile>
 <tile id="13" type="roof">
  <properties>
   <property name="roof_edge" value="w"/>
  </properties>
 </tile>
 <tile id="14" type="roof"/>
 <tile id="15" type="roof">
  <properties>
   <property name="roof_edge" value="e"/>
  </properties>
 </tile>
 <tile id="16" type="roof">
  <properties>
   <property name="roof_edge" value="sw"/>
  </properties>
 </tile>
 <tile id="17" type="roof">
  <properties>
   <property name="roof_edge" value="s"/>
  </properties>
 </tile>
 <tile id="18" type="roof">
  <properties>
   <property name="roof_edge" value="se"/>
  </properties>
 </tile>
</tileset>
